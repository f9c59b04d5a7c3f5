// Stand-in-only host helpers for the game stand-ins (not part of the game): the smallest world in one call,
// and the plain box mesh the stand-ins use.
using UnityEngine;
using Zorro.Core;

public static class GameHost
{
    // Ground (a 200 m "Terrain" box whose top is y = 0), the item database with the two items the plug-in
    // copies, the main camera, the HUD (with the message log and the interaction), the EventSystem that brings
    // the pointer to the UI, and the local character.
    public static Character BuildWorld(Vector3 spawn = default)
    {
        GameObject ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
        ground.name = "Ground";
        ground.layer = LayerMask.NameToLayer("Terrain");
        ground.transform.position = new Vector3(0f, -0.5f, 0f);
        ground.transform.localScale = new Vector3(200f, 1f, 200f);
        ItemDatabase.CreateDefault();
        MainCamera.Create();
        GUIManager.Create();
        new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
        return Character.Spawn(spawn);
    }
}

public static class GameMeshes
{
    // A box of the given size centred on the origin (24 vertices, so each face has its own normals).
    public static Mesh Box(Vector3 size, string name)
    {
        Vector3 h = size * 0.5f;
        Vector3[] corners =
        {
            new Vector3(-h.x, -h.y, -h.z), new Vector3(h.x, -h.y, -h.z), new Vector3(h.x, h.y, -h.z), new Vector3(-h.x, h.y, -h.z),
            new Vector3(-h.x, -h.y, h.z), new Vector3(h.x, -h.y, h.z), new Vector3(h.x, h.y, h.z), new Vector3(-h.x, h.y, h.z),
        };
        int[][] faces =
        {
            new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 },
            new[] { 3, 7, 6, 2 }, new[] { 0, 4, 7, 3 }, new[] { 1, 2, 6, 5 },
        };
        var vertices = new Vector3[24];
        var triangles = new int[36];
        for (int f = 0; f < 6; f++)
        {
            for (int i = 0; i < 4; i++) vertices[f * 4 + i] = corners[faces[f][i]];
            int v = f * 4;
            int t = f * 6;
            triangles[t] = v;
            triangles[t + 1] = v + 1;
            triangles[t + 2] = v + 2;
            triangles[t + 3] = v;
            triangles[t + 4] = v + 2;
            triangles[t + 5] = v + 3;
        }
        var mesh = new Mesh { name = name, vertices = vertices, triangles = triangles };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
}
