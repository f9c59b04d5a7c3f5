/*
 * Runs PeaGas.Begin on use, skipping null characters and any character not controlled locally.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace GuineaPigsAndTreats.Treats
{
    internal sealed class Action_PeaGas : ItemAction
    {
        public override void RunAction()
        {
            if (character != null && character.IsLocal)
            {
                PeaGas.Begin(character);
            }
        }
    }
}
