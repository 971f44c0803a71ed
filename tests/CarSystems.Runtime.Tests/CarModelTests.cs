using System.Collections.Generic;
using System.Linq;
using CarModelSystem;
using CarModelSystem.Data;
using CarSuspensionSystem;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

public class CarAssemblyTests : CarScene
{
    [Theory]
    [InlineData("spoiler", "body")]
    [InlineData("body", "spoiler")]
    public void PartLoadedBeforeTheBodyAppearsInTheBodysRootOnceAllAreLoaded(string first, string second)
    {
        Load(first, second);
        Assert.True(car.IsCarPartsLoading);
        Frames(1);
        Assert.DoesNotContain(car.GetComponentsInChildren<Renderer>(true), r => r.name == "body_shell");

        Frames(1);
        Assert.False(car.IsCarPartsLoading);
        var wing = Renderer("body_wing");
        Assert.Equal("spoiler_root", wing.transform.parent.parent.name);
        Assert.True(wing.gameObject.activeInHierarchy);
        Assert.True(Renderer("body_shell").gameObject.activeInHierarchy);
        CarModelConfig.config.TryGetMasterMaterial("body", out Material body);
        Assert.Same(body, wing.sharedMaterial);
    }

    [Fact]
    public void SyncLoadingInstantiatesAtOnce()
    {
        LoadNow("body");
        Assert.False(car.IsCarPartsLoading);
        Assert.True(Renderer("body_shell").gameObject.activeInHierarchy);
        Assert.Equal(CarHost.CarLayer, Renderer("body_shell").gameObject.layer);
    }

    [Fact]
    public void AsyncLoadsStartAFewPerFrameAndCompleteTogether()
    {
        var provider = ScriptableObject.CreateInstance<CountingProvider>();
        StandIn.SetField(CarModelConfig.config, "m_resourceProvider", provider);
        CarModelConfig.config.maxAsyncLoadRequestPerUpdate = 3;
        car.LoadPart("tire", "sport");

        Frames(1);
        Assert.Equal(3, provider.asyncLoads);
        Frames(1);
        Assert.Equal(4, provider.asyncLoads);
        Assert.Equal(3, car.GetComponentsInChildren<Renderer>(true).Count(r => r.name == "tire_sport"));
        Assert.DoesNotContain(car.GetComponentsInChildren<Renderer>(), r => r.name == "tire_sport");
        Frames(1);
        Assert.Equal(4, car.GetComponentsInChildren<Renderer>().Count(r => r.name == "tire_sport"));
    }

    [Fact]
    public void UnknownTypesTheLightsAndLoadsInRaceModeAreRefused()
    {
        LoadNow("body");
        car.LoadPart("turbo", "big");
        car.LoadPart("lights", "round");
        car.SwitchToRaceMode();
        car.LoadPart("spoiler", "wing");
        Assert.Equal(new[] { "Unknown car part type " + new TypeID("turbo").id + ".", CarModelConfig.LightsLoadErrorMsg, CarModelConfig.RaceModeErrorMsg }, errors);
        Assert.DoesNotContain(car.GetComponentsInChildren<Renderer>(true), r => r.name == "body_wing");

        car.SwitchToNormalMode();
        car.LoadPart("spoiler", "wing");
        Assert.True(Renderer("body_wing").gameObject.activeInHierarchy);
    }

    [Fact]
    public void ResourcesProviderLoadsNowOrAtTheNextFrame()
    {
        var provider = CarModelConfig.config.resourcesProvider;
        Assert.Equal("body", provider.Load<GameObject>("cars/body/COUPE").name);

        var request = provider.LoadAsync<Texture>("Vinyls/Textures/flag");
        request.priority = -3;
        Assert.False(request.isDone);
        Frames(1);
        Assert.True(request.isDone);
        Assert.Equal("flag", request.asset.name);

        provider.UnloadAsset(request.asset);
        Assert.Contains(request.asset, StandIn.unloadedAssets);
    }
}

public class BodyPartMaterialTests : CarScene
{
    [Fact]
    public void BodyRenderersTakeTheirMasterMaterialsShadowsAndLodLevels()
    {
        LoadNow("body");
        CarModelConfig.config.TryGetMasterMaterial("window", out Material window);
        var windowRenderer = Renderer("window_front");
        Assert.Same(window, windowRenderer.sharedMaterial);
        Assert.Equal(ShadowCastingMode.Off, windowRenderer.shadowCastingMode);
        Assert.Equal(new TypeID("window"), windowRenderer.GetComponent<MaterialPropertyBlockRecivier>().masterMaterialType);
        Assert.Equal(ShadowCastingMode.On, Renderer("body_shell").shadowCastingMode);

        Assert.Null(car.GetComponentInChildren<LODGroup>(true));
        var shell = Renderer("body_shell").GetComponent<LODLevelPointer>();
        var bumper = Renderer("bumper_front").GetComponent<LODLevelPointer>();
        Assert.Equal((0, 0), (shell.min, shell.max));
        Assert.Equal((1, 2), (bumper.min, bumper.max));
        Assert.Equal(0, windowRenderer.GetComponent<LODLevelPointer>().max);
    }

    [Fact]
    public void MaterialDefinitionsMatchByEachMethodOnRendererOrMaterialNames()
    {
        var renderer = new GameObject("Door_Left").AddComponent<MeshRenderer>();
        renderer.sharedMaterial = new Material((Shader)null) { name = "chrome_trim" };
        PartMaterialDefinition Match(PartMaterialDefinition.MatchMethod method, string pattern, bool byMaterial = false) =>
            new PartMaterialDefinition { matchMethod = method, namePattern = pattern, useMaterialName = byMaterial, masterMaterialType = pattern, maxLodLevel = 3 };

        var cases = new[]
        {
            (Match(PartMaterialDefinition.MatchMethod.Equals, "door_left"), true),
            (Match(PartMaterialDefinition.MatchMethod.Equals, "door"), false),
            (Match(PartMaterialDefinition.MatchMethod.Contains, "R_L"), true),
            (Match(PartMaterialDefinition.MatchMethod.StartWith, "left"), false),
            (Match(PartMaterialDefinition.MatchMethod.EndWith, "LEFT"), true),
            (Match(PartMaterialDefinition.MatchMethod.StartWith, "chrome", true), true),
            (Match(PartMaterialDefinition.MatchMethod.StartWith, "door", true), false),
        };
        foreach (var (definition, found) in cases)
        {
            CarModelConfig.config.partMaterialDefinitions = new[] { definition };
            Assert.Equal(found, CarBodyPart.TryFindMasterMaterialType(renderer, out var type, out var maxLod));
            Assert.Equal(found ? new TypeID(definition.namePattern) : new TypeID(0u), type);
            Assert.Equal(found ? 3 : 0, maxLod);
        }
    }

    [Fact]
    public void SkeletonListsTheTypesWhoseRootsChanged()
    {
        var root = new GameObject("car").transform;
        GameObject AddRoot(string type)
        {
            var go = new GameObject(type + "_root");
            go.transform.SetParent(root, false);
            go.AddComponent<CarComponentRoot>().typeID = type;
            return go;
        }
        var spoiler = AddRoot("spoiler");
        var skeleton = new CarSkeleton(root, "car");
        var changed = new List<TypeID>();
        Assert.False(skeleton.Update(changed));

        AddRoot("mirror");
        AddRoot("spoiler").SetActive(false);
        Assert.True(skeleton.Update(changed));
        Assert.Equal(new TypeID[] { "spoiler", "mirror" }, changed);
        Assert.True(skeleton.GetRoots("spoiler", out var spoilerRoots));
        Assert.Equal(2, spoilerRoots.Count);

        Object.DestroyImmediate(spoiler);
        Object.DestroyImmediate(root.Find("mirror_root").gameObject);
        Assert.True(skeleton.Update(changed));
        Assert.Equal(new TypeID[] { "spoiler", "mirror" }, changed);
        Assert.False(skeleton.GetRoots("mirror", out _));
    }
}

public class PaintAndLightsTests : CarScene
{
    [Fact]
    public void PaintReachesTheRenderersOfItsMasterMaterial()
    {
        LoadNow("body", "rim");
        var hsb = new CarPaintColor(0.6f, 0.8f, 0.7f);
        car.materials.Setup("body", new MaterialVectorSetupData(hsb, CarPaintType.Metallic));
        car.materials.Setup("rim", new MaterialVectorSetupData(new Color(0.2f, 0.3f, 0.4f), 1));
        car.materials.Setup("window", new MaterialVectorSetupData(new CarPaintColor(0.5f, 0.5f, 0.5f), CarPaintType.Normal));

        var body = Block(Renderer("body_shell"));
        Near(hsb.ToColor(), body.GetColor(Id("_Color")));
        Near(new Vector4(0.1f, 1f, 1f, 0f), body.GetVector(Id("_PaintParams")));
        Assert.Equal(1f, body.GetFloat(Id("_Alpha")));
        Assert.True(Block(Renderer("bumper_front")).isEmpty);

        Assert.All(car.carWheels, wheel => Near(new Color(0.2f, 0.3f, 0.4f), Block(wheel.rimPart.renderers.First(r => r.name == "spokes")).GetColor(Id("_SecondaryColor"))));

        var window = Block(Renderer("window_front"));
        Near(new Vector4(0.7f, 0f, 0f, 0f), window.GetVector(Id("_PaintParams")));
        Assert.Equal(1f, window.GetFloat(Id("_Alpha")));
    }

    [Fact]
    public void PartsLoadedAfterPaintingTakeTheBlockThroughTheParentMaterials()
    {
        car.materials.Setup("body", new MaterialVectorSetupData(new CarPaintColor(0.1f, 1f, 1f), CarPaintType.Solid));
        LoadNow("body");
        Near(new CarPaintColor(0.1f, 1f, 1f).ToColor(), Block(Renderer("body_shell"), -1).GetColor(Id("_Color")));
    }

    [Fact]
    public void LightsRampOverFramesScaledByIlluminance()
    {
        LoadNow("body");
        car.lights.SetDuration(0.5f, CarLightGroup.Driving);
        car.lights.SetState(true, CarLightGroup.Driving);
        car.lights.SetDuration(0.1f, CarLightGroup.Turning);
        car.lights.Blink(1, CarLightGroup.Turning);

        Frames(5);
        var lights = Block(Renderer("lights_front"));
        Assert.Equal(5f / 60f / 0.5f * 7f, lights.GetVector(Id("_Lights")).x, 3);
        Assert.Equal(5f / 60f / 0.1f * 3.5f, lights.GetFloat(Id("_Turning")), 3);

        Frames(10);
        lights = Block(Renderer("lights_front"));
        Assert.Equal(0.5f * 7f, lights.GetVector(Id("_Lights")).x, 3);
        Assert.Equal(0f, lights.GetVector(Id("_Lights")).y);
        Assert.Equal(0f, lights.GetFloat(Id("_Turning")));

        Frames(30);
        lights = Block(Renderer("lights_front"));
        Assert.Equal(7f, lights.GetVector(Id("_Lights")).x, 3);
    }
}

public class WheelTests : CarScene
{
    [Fact]
    public void DescriptionResizesTireRimRotorAndCaliper()
    {
        LoadNow("tire", "rim", "rotor", "caliper");
        var wheel = car.carWheels[1];
        wheel.ApplyDesc(19f, 245f, 40f);

        var radii = wheel.tirePart.tireMesh.vertices.Select(v => new Vector2(v.y, v.z).magnitude).ToArray();
        Assert.Equal(19f * 0.0254f * 0.5f, radii.Min(), 4);
        Assert.Equal(19f * 0.0254f * 0.5f + 0.2205f * 0.4f, radii.Max(), 4);
        Assert.Equal(radii.Max(), wheel.totalRadius, 4);

        var rimScale = wheel.rimPart.renderers[0].transform.parent.localScale;
        Near(new Vector3(245f / 1000f * 39.37008f / 8f, 19f / 18f, 19f / 18f), rimScale);
        var brakeScale = 19f * 0.67f * 25.4f / 240f;
        Near(Vector3.one * brakeScale, wheel.caliperPart.renderers[0].transform.parent.localScale);
        Near(Vector3.one * brakeScale, wheel.partMap["rotor"].renderers[0].transform.parent.localScale);
    }

    [Fact]
    public void StubAxleFollowsThePhysicalWheelAndTheMotionProxyShowsWhenFast()
    {
        LoadNow("tire", "rim");
        var wheel = car.carWheels[0];
        wheel.physicalTransform.position += new Vector3(0f, 0.1f, 0f);
        wheel.SetupAngularVeloctyAngle(0.1f, 1f / 60f);
        Frames(1);

        Near(new Vector3(-0.8f + 0.075f + 0.02f, 0.44f, 1.3f), wheel.stubAxle.localPosition);
        var proxy = wheel.hub.Find("wheel_motion_proxy").GetComponent<MeshRenderer>();
        Assert.False(proxy.enabled);
        Assert.True(proxy.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);

        wheel.SetupAngularVeloctyAngle(0.6f, 1f / 60f);
        Frames(1);
        Assert.True(proxy.enabled);
        Assert.Equal(36f * 0.1f, Block(proxy, -1).GetVector(Id("_AngularVelocity")).magnitude, 3);

        StandIn.RegisterAsset("Wheels/Rim/plain", new GameObject("rim"));
        car.LoadPart("rim", "plain");
        Frames(1);
        Near(new Vector3(-0.8f + 0.075f, 0.44f, 1.3f), wheel.stubAxle.localPosition);
        Assert.Null(wheel.rimPart.capMeshReference);
    }

    [Fact]
    public void RightTireMeshIsMirroredWithItsFacesStillOutward()
    {
        var reference = Resources.Load<GameObject>("Wheels/Tire/sport").GetComponentInChildren<MeshFilter>().sharedMesh;
        var left = CarMeshUtility.CreateFittedTireMesh(reference, 18f, 8f, 225f, 50f, false);
        var right = CarMeshUtility.CreateFittedTireMesh(reference, 18f, 8f, 225f, 50f, true);
        int Facing(Mesh mesh, int i)
        {
            var (v, t) = (mesh.vertices, mesh.triangles);
            return System.Math.Sign(Vector3.Dot(Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]), mesh.normals[t[i]]));
        }

        for (var i = 0; i < reference.triangles.Length; i += 3)
        {
            Assert.Equal(Facing(left, i), Facing(right, i));
        }
    }

    [Fact]
    public void TireDeformationReachesTheTireRenderer()
    {
        LoadNow("tire");
        var tire = car.carWheels[2].tirePart;
        car.carWheels[2].SetupDimensions(18f, 8f, 225f, 50f);
        tire.SetupTireDeformation(false, Vector3.zero, Vector3.one, Vector3.one, new Plane(Vector3.forward, 1f));
        Frames(1);

        var parameters = Block(tire.renderers[0], -1).GetVectorArray(Id("_TireParams"));
        Near(new Vector4(0f, 0.2286f, 0.1125f, 0f), parameters[0]);
        Near(new Vector4(0f, 1f, 0f, 0.3411f), parameters[2]);
        Assert.Equal(Vector4.zero, parameters[4]);
    }
}

public class ShadowAndSuspensionTests : CarScene
{
    [Fact]
    public void BlobShadowIsPlacedAndScaledFromTheWheels()
    {
        LoadNow("tire", "blobshadow");
        foreach (var wheel in car.carWheels)
        {
            wheel.SetupDimensions(18f, 8f, 225f, 50f);
        }
        Frames(1);

        var shadow = car.transform.Find("blob_shadow(Clone)");
        float fl = -0.8f + 0.075f, radius = 18f * 0.0254f * 0.5f + 0.225f * 0.5f;
        Near(new Vector3(0f, 0.34f, 0f), shadow.localPosition);
        Near(new Vector3(-2f * fl * 1.6666666f, 4f * radius * 0.5f, 2.6f * 1.9025877f), shadow.localScale);
    }

    [Fact]
    public void SuspensionRigFollowsItsTargetAndTheHubs()
    {
        Load("body", "tire", "suspension");
        Frames(2);
        Assert.False(car.IsCarPartsLoading);
        var vehicle = car.transform.parent;
        var rig = car.GetComponentInChildren<CarSuspensionRigging>();
        Transform Rig(string name) => rig.transform.Find(name);

        Near(vehicle.Find("front_axis_target").position, Rig("front_axis").position);
        Near(Rig("rear_axis").position + Vector3.right * 0.75f, Rig("hub_to_suspension_rr").position);
        Near(vehicle.Find("damper_target_FL").position, Rig("damper_fl").position);

        car.carWheels[0].physicalTransform.position += Vector3.up * 0.05f;
        Frames(1);
        Near(car.carWheels[0].stubAxle.position, Rig("hub_fl").position);
        Near((Rig("hub_fl").position - Rig("damper_fl").position).normalized, Rig("damper_fl").forward);

        var constraints = rig.GetComponentInChildren<CarSuspensionConstraints>();
        Renderer("suspension_arms").enabled = false;
        Frames(1);
        Assert.False(constraints.enabled);
        Renderer("suspension_arms").enabled = true;
        Frames(1);
        Assert.True(constraints.enabled);

        LoadNow("body");
        rig = car.GetComponentInChildren<CarSuspensionRigging>();
        car.carWheels[0].physicalTransform.position += Vector3.up * 0.05f;
        Frames(1);
        Near(car.carWheels[0].stubAxle.position, Rig("hub_fl").position);
    }
}
