// The host's part: the game with BepInEx can't be had here, so this builds a small scene in the
// engine stand-in, loads the plug-in as the loader does, runs frames one second apart and
// prints what came of them. The plug-in's log goes to standard output as it runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");

// The local player inside a Sunken Crypt, the main camera behind him looking along +z.
Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
EnvMan.instance = new EnvMan { m_forceEnv = "SunkenCrypt" };
GameObject cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
cameraObject.transform.position = new Vector3(0f, 1.6f, -2f);
cameraObject.AddComponent<Camera>();
MeshRenderer water = new GameObject("WaterCube").AddComponent<MeshRenderer>();

// A pile with its chunk of two pieces within 5 m, and one more pile out of range.
foreach (Vector3 place in new[] { new Vector3(1f, 0f, 3f), new Vector3(0f, 0f, 20f) })
{
    GameObject pile = new GameObject("mudpile");
    pile.transform.position = place;
    GameObject chunk = new GameObject("mudpile_frac");
    chunk.transform.SetParent(pile.transform, false);
    chunk.AddComponent<MineRock5>().m_name = "$piece_mudpile";
    for (int i = 0; i < 2; i++)
    {
        GameObject piece = new GameObject("piece" + i);
        piece.transform.SetParent(chunk.transform, false);
        piece.transform.localPosition = new Vector3(i * 0.4f, 0.2f, 0f);
        Mesh mesh = new Mesh { name = "piece" + i };
        mesh.vertices = new[] { new Vector3(0f, 0f, 0f), new Vector3(0.3f, 0f, 0f), new Vector3(0f, 0f, 0.3f) };
        mesh.normals = new[] { new Vector3(0f, 1f, 0f), new Vector3(0f, 1f, 0f), new Vector3(0f, 1f, 0f) };
        mesh.triangles = new[] { 0, 2, 1 };
        piece.AddComponent<MeshFilter>().sharedMesh = mesh;
        piece.AddComponent<Collider>();
    }
}

// As the loader does: the BaseUnityPlugin type marked BepInPlugin, added to a GameObject.
Type pluginType = Assembly.Load("MuddyScrapPileHighlight").GetTypes()
    .First(type => type.IsSubclassOf(typeof(BaseUnityPlugin)) && type.GetCustomAttribute<BepInPlugin>() != null);
Component plugin = new GameObject("BepInEx_Manager").AddComponent(pluginType);

for (int frame = 0; frame < 3; frame++)
{
    Time.time = frame;
    MonoBehaviour.RunFrame();
    System.Console.WriteLine($"Frame {frame}: GUI drew {GUI.drawn.Count} item(s)");
    foreach (GUIDraw draw in GUI.drawn)
    {
        System.Console.WriteLine($"  {draw.text ?? "dot"} at ({draw.rect.x:0}, {draw.rect.y:0}) turned {draw.rotation:0} deg, colour {draw.color}");
    }
}

object tracker = pluginType.GetField("tracker", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(plugin);
HashSet<GameObject> chunks = (HashSet<GameObject>)tracker.GetType().GetProperty("Chunks", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(tracker);
System.Console.WriteLine($"Tracked chunks: {chunks.Count}");
foreach (GameObject chunk in chunks)
{
    System.Console.WriteLine($"  {chunk.name} at {chunk.transform.position}");
    foreach (Transform child in chunk.transform)
    {
        MeshRenderer shell = child.GetComponent<MeshRenderer>();
        if (shell != null)
        {
            Mesh mesh = child.GetComponent<MeshFilter>().sharedMesh;
            System.Console.WriteLine($"    shell {child.name} at {child.position}: {mesh.vertexCount} vertices, first {mesh.vertices[0]}, "
                + $"{shell.sharedMaterial.shader.name} {shell.sharedMaterial.color}");
        }
    }
}
System.Console.WriteLine($"Crypt water drawn: {water.enabled}");
System.Console.WriteLine($"Settings: {Path.Combine(Paths.ConfigPath, "solrorio.MuddyScrapPileHighlight.cfg")}");
