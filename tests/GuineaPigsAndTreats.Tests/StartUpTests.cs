/*
 * Starts the plugin through Host.Start and checks what startup leaves behind: the written config
 * file, the pig's network prefab id, four treat items with separate ids in the item database, and
 * the runtime components on the summoner's host object.
 */
using System.Linq;
using GuineaPigsAndTreats.Net;
using GuineaPigsAndTreats.Pigs;
using GuineaPigsAndTreats.Riding;
using GuineaPigsAndTreats.UI;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Zorro.Core;

namespace GuineaPigsAndTreats.Tests;

[Collection("Host")]
public class StartUpTests
{
    [Fact]
    public void AwakeBindsTheConfigRegistersThePigAndTheTreatsAndAddsTheRuntimeParts()
    {
        Host.Start();
        // The config file is named after Plugin.Id inside Host's config folder. Only the default
        // command key line is checked.
        Assert.Contains("CommandKey = H", System.IO.File.ReadAllText(System.IO.Path.Combine(Host.ConfigFolder, Plugin.Id + ".cfg")));

        Assert.Equal("GalteTo.GuineaPigsAndTreats:GuineaPig", PigNetwork.PrefabId);

        var items = SingletonAsset<ItemDatabase>.Instance.itemLookup.Values.ToList();
        string[] treats = { "Iceberg", "Cucumber", "Zucchini", "PeaJar" };
        var ids = treats.Select(name => items.Single(i => i.name == name).itemID).ToList();
        // The four ids are all different, and none equals the berry's id, so each treat is
        // registered as an item of its own.
        Assert.Equal(4, ids.Distinct().Count());
        Assert.DoesNotContain(items.Single(i => i.name == "Apple Berry Red").itemID, ids);

        GameObject host = PigSummoner.Instance.gameObject;
        Assert.Equal("GuineaPigsAndTreats", host.name);
        Assert.NotNull(host.GetComponent<CarrierBaskets>());
        Assert.NotNull(host.GetComponent<RidingHud>());
        Assert.NotNull(host.GetComponent<RearView>());
        Assert.NotNull(host.GetComponent<PigStudio>());
    }
}
