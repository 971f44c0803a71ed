using System;
using System.Collections.Generic;
using System.Linq;
using CarModelSystem;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A new run of the engine stand-in with the example's assets and scene: one car on its vehicle.
public abstract class CarScene : IDisposable
{
    protected readonly CarModel car;
    protected readonly List<string> errors = new List<string>();

    protected CarScene()
    {
        StandIn.Reset();
        CarHost.RegisterAssets();
        StandIn.Start();
        car = CarHost.BuildScene();
        Application.logMessageReceived += (message, stack, type) => errors.Add(message);
    }

    public void Dispose() => StandIn.Reset();

    protected static void Frames(int count)
    {
        for (var i = 0; i < count; i++)
        {
            StandIn.Frame();
        }
    }

    protected void LoadNow(params string[] types)
    {
        CarModelSystem.Data.CarModelConfig.config.asyncLoading = false;
        Load(types);
    }

    // Asks for each part in this order, loaded as the config says.
    protected void Load(params string[] types)
    {
        var assets = new Dictionary<string, string> { ["body"] = "coupe", ["spoiler"] = "wing", ["suspension"] = "coupe", ["blobshadow"] = "round", ["tire"] = "sport", ["rim"] = "fivespoke", ["rotor"] = "vented", ["caliper"] = "twin" };
        foreach (var type in types)
        {
            car.LoadPart(type, assets[type]);
        }
    }

    protected Renderer Renderer(string name) => car.GetComponentsInChildren<Renderer>(true).First(r => r.name == name);

    protected static MaterialPropertyBlock Block(Renderer renderer, int materialIndex = 0)
    {
        var block = new MaterialPropertyBlock();
        renderer.GetPropertyBlock(block, materialIndex);
        return block;
    }

    protected static int Id(string name) => Shader.PropertyToID(name);

    protected static void Near(Vector4 expected, Vector4 actual) => Assert.True((expected - actual).magnitude < 1e-4f, $"expected {expected.x}, {expected.y}, {expected.z}, {expected.w}; got {actual.x}, {actual.y}, {actual.z}, {actual.w}");
}

// Counts the asynchronous loads that go through it.
public class CountingProvider : ResourcesProvider
{
    public int asyncLoads;

    public override IResourceRequest<T> LoadAsync<T>(string path)
    {
        asyncLoads++;
        return base.LoadAsync<T>(path);
    }
}
