/*
 * RegisterAssets fills StandIn's registries: the name for CarLayer, a CarModelConfig and a
 * VinylSystemConfig, one empty GameObject per part path with named mesh children, and the vinyl
 * textures and previews. Configs and prefabs are tied together only by strings. Each prefab path
 * is a part definition's location format with an asset name filled in, each renderer name is
 * picked to hit a part material pattern, and each vinyl texture name is one that TryGetRawLayer
 * hands back. BuildScene then makes the camera and the vehicle hierarchy and fills private fields
 * by name through StandIn.SetField. Program calls RegisterAssets, then StandIn.Start, then
 * BuildScene, and plugs TryGetRawLayer into the vinyl kernel.
 */
using System.Collections.Generic;
using CarModelSystem;
using CarModelSystem.Data;
using CarSuspensionSystem;
using Dxt5GpuCompression;
using UnityEngine;
using VinylSystem;

// The host's part, built in code: the assets that a build's Resources folders would hold
// (configs, placeholder part prefabs, blank meshes and textures) and a scene with one car.
public static class CarHost
{
    /// <summary>
    /// Layer index that RegisterAssets names "Car", the same string CreateCarModelConfig puts in
    /// carLayerName, so the index, the name and the config value have to change together.
    /// </summary>
    public const int CarLayer = 8;

    public static void RegisterAssets()
    {
        StandIn.layerNames[CarLayer] = "Car";
        StandIn.RegisterAsset("CarModelConfig", CreateCarModelConfig());
        StandIn.RegisterAsset("VinylSystemConfig", CreateVinylSystemConfig());

        // The path is the body definition's location format "Cars/Body/{0}" with "coupe" in the
        // slot, the asset name Program passes to LoadPart("body", "coupe"). Every Prefab path
        // below follows its own definition the same way.
        var body = Prefab("Cars/Body/coupe", "body");
        // Child names decide the master material: "body_shell" starts with "body", "bumper_front"
        // with "bumper", "window_front" with "window_" and "lights_front" with "lights_". Each
        // therefore hits one StartWith pattern in partMaterialDefinitions, and renaming a part
        // without its pattern leaves it unmatched.
        var shell = Part(body, "body_shell", Box(new Vector3(1.8f, 0.9f, 4.4f)), new Vector3(0f, 0.75f, 0f));
        var bumper = Part(body, "bumper_front", Box(new Vector3(1.8f, 0.4f, 0.3f)), new Vector3(0f, 0.45f, 2.2f));
        Part(body, "window_front", Box(new Vector3(1.5f, 0.5f, 0.05f)), new Vector3(0f, 1.35f, 0.8f));
        Part(body, "lights_front", Box(new Vector3(1.6f, 0.1f, 0.05f)), new Vector3(0f, 0.7f, 2.25f));
        // Empty anchors with no renderer. The spoiler one sits just above the shell's top (0.75 +
        // 0.45 = 1.2) and just inside its rear end at z = -2.2.
        Child(body, "suspension_root", Vector3.zero);
        Child(body, "spoiler_root", new Vector3(0f, 1.25f, -2.1f));
        // Two LOD levels, the shell at 0.5 and the bumper at 0.1, the same values as the first two
        // entries of the config's lodGroupPercentages { 0.5, 0.1, 0.01 }.
        body.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.5f, new Renderer[] { shell }), new LOD(0.1f, new Renderer[] { bumper }) });

        // The wing's renderer is named "body_wing", so it also matches the "body" StartWith
        // pattern, while "shadow_quad" matches no pattern. The shadow box has zero height, so all
        // eight of its vertices lie in the y = 0 plane.
        Part(Prefab("Cars/Spoiler/wing", "spoiler"), "body_wing", Box(new Vector3(1.4f, 0.05f, 0.3f)), Vector3.zero);
        Part(Prefab("Cars/Shadow/round", "blob_shadow"), "shadow_quad", Box(new Vector3(1f, 0f, 1f)), Vector3.zero);
        // Tire ring from radius 0.2286 out to 0.3411, a tread 0.1125 deep and 0.225 wide. Its
        // renderer name "tire_sport" matches no part material pattern.
        Part(Prefab("Wheels/Tire/sport", "tire"), "tire_sport", Tire(0.2286f, 0.3411f, 0.225f), Vector3.zero);
        var rim = Prefab("Wheels/Rim/fivespoke", "rim");
        // Of the rim's two renderers only "spokes" has a pattern, an Equals match, and "cap"
        // matches none. Both are offset a little along +X from the prefab root.
        Part(rim, "spokes", Box(new Vector3(0.05f, 0.45f, 0.45f)), new Vector3(0.02f, 0f, 0f));
        Part(rim, "cap", Box(new Vector3(0.02f, 0.08f, 0.08f)), new Vector3(0.05f, 0f, 0f));
        Part(Prefab("Wheels/Rotor/vented", "rotor"), "rotor_disc", Box(new Vector3(0.03f, 0.32f, 0.32f)), Vector3.zero);
        // "caliper_body" starts with "caliper_" and so gets the caliper master. "rotor_disc" on
        // the line above matches nothing.
        Part(Prefab("Wheels/Caliper/twin", "caliper"), "caliper_body", Box(new Vector3(0.06f, 0.1f, 0.15f)), new Vector3(0f, 0.12f, 0f));
        CreateSuspension(Prefab("Cars/Suspension/coupe", "suspension"));

        // Each vinyl name gets a 64x64 texture under "Vinyls/Textures/" and a 32x32 preview under
        // "Vinyls/Previews/". These are the same prefixes as texturesLocation and previewsLocation
        // in CreateVinylSystemConfig, and "stripe", "stripe_flipped" and "flag" are the names
        // TryGetRawLayer returns.
        foreach (var vinyl in new[] { "stripe", "stripe_flipped", "flag" })
        {
            StandIn.RegisterAsset("Vinyls/Textures/" + vinyl, new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = vinyl });
            StandIn.RegisterAsset("Vinyls/Previews/" + vinyl, new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = vinyl + "_preview" });
        }
    }

    // The game's catalogue of raw vinyl layers: 1 a one-colour stripe with a mirrored texture, 2 a three-colour flag.
    public static bool TryGetRawLayer(int id, out string texturePath, out string flippedTexturePath, out Color[] defaultColors, out int[] defaultMaterialProps)
    {
        // Every out parameter is assigned whatever the id, as C# requires. An unknown id such as 3
        // therefore still gets the flag values (texture "flag", no flipped texture, three
        // colours), and only the false return marks it as unknown. In both known cases
        // defaultColors and defaultMaterialProps have equal lengths: 1 and 1 for id 1, 3 and 3 for
        // id 2.
        var known = id == 1 || id == 2;
        texturePath = id == 1 ? "stripe" : "flag";
        flippedTexturePath = id == 1 ? "stripe_flipped" : null;
        defaultColors = id == 1 ? new[] { Color.white } : new[] { Color.red, Color.white, Color.blue };
        defaultMaterialProps = id == 1 ? new[] { 0 } : new[] { 0, 1, 2 };
        return known;
    }

    // A camera, and a vehicle holding its four physical wheels, a suspension target and the car with its vinyls wrap collider.
    public static CarModel BuildScene()
    {
        var camera = new GameObject("Main Camera").AddComponent<Camera>();
        // Placed 1.2 up and 6 back from the origin, where the vehicle is built.
        camera.transform.localPosition = new Vector3(0f, 1.2f, -6f);

        var vehicle = new GameObject("Vehicle").transform;
        // CarSuspensionTarget's transforms are private fields that are set by name through
        // StandIn.SetField, so renaming a field in that class leaves these strings pointing at
        // nothing.
        var target = vehicle.gameObject.AddComponent<CarSuspensionTarget>();
        target.wheelDistance = 0.75f;
        StandIn.SetField(target, "m_frontAxisTarget", Child(vehicle.gameObject, "front_axis_target", new Vector3(0f, 0.34f, 1.3f)));
        StandIn.SetField(target, "m_rearAxisTarget", Child(vehicle.gameObject, "rear_axis_target", new Vector3(0f, 0.34f, -1.3f)));
        // Each corner gets a wheel anchor at (x, 0.34, z) and a damper target pulled inward to x *
        // 0.8 and raised to 0.75. Front left, for example, gets a wheel at (-0.8, 0.34, 1.3) and a
        // damper target at (-0.64, 0.75, 1.3). The 0.34 height and the ±1.3 offsets match the two
        // axis targets above.
        foreach (var (name, field, x, z) in new[] { ("FL", "m_frontLeftDamperTarget", -0.8f, 1.3f), ("FR", "m_frontRightDamperTarget", 0.8f, 1.3f), ("RL", "m_rearLeftDamperTarget", -0.8f, -1.3f), ("RR", "m_rearRightDamperTarget", 0.8f, -1.3f) })
        {
            Child(vehicle.gameObject, "Wheel" + name, new Vector3(x, 0.34f, z));
            StandIn.SetField(target, field, Child(vehicle.gameObject, "damper_target_" + name, new Vector3(x * 0.8f, 0.75f, z)));
        }

        var car = new GameObject("Car");
        // Passing false keeps the car's local position at zero, so it sits at the vehicle's
        // origin.
        car.transform.SetParent(vehicle, false);
        // The wrap box is centred at 0.75, the height of the body shell. At 1.9 x 1.4 x 4.6 it is
        // larger than the shell's 1.8 x 0.9 x 4.4 on every axis.
        var wrap = Child(car, "vinyls_wrap", new Vector3(0f, 0.75f, 0f)).gameObject.AddComponent<BoxCollider>();
        wrap.size = new Vector3(1.9f, 1.4f, 4.6f);
        // SetField's result is returned as the CarModel that Program drives.
        return StandIn.SetField(car.AddComponent<CarModel>(), "m_vinylsWrapCollider", wrap);
    }

    static CarModelConfig CreateCarModelConfig()
    {
        var config = ScriptableObject.CreateInstance<CarModelConfig>();
        // Program's Report reads "_Color", "_PaintParams", "_LiveryTex", "_Lights" and "_Turning"
        // back from renderer property blocks, so those names must stay as set here.
        config.materialColorProperty = new MaterialProperty("_Color");
        config.materialSecondaryColorProperty = new MaterialProperty("_SecondaryColor");
        config.materialThirdColorProperty = new MaterialProperty("_ThirdColor");
        config.materialLiveryTextureProperty = new MaterialProperty("_LiveryTex");
        config.materialPBRTextureProperty = new MaterialProperty("_LiveryPBRTex");
        // Roughness, metalness and clearcoat share the vector "_PaintParams", with componentIndex
        // 0, 1 and 2. The three light states below share "_Lights" the same way, while alpha and
        // turning use componentIndex -1 on their own names.
        config.materialRoughnessProperty = new MaterialFloatProperty { name = "_PaintParams", componentIndex = 0 };
        config.materialMetalnessProperty = new MaterialFloatProperty { name = "_PaintParams", componentIndex = 1 };
        config.materialClearcoatProperty = new MaterialFloatProperty { name = "_PaintParams", componentIndex = 2 };
        config.materialAlphaProperty = new MaterialFloatProperty { name = "_Alpha", componentIndex = -1 };
        config.tireParamsProperty = new MaterialArrayProperty { name = "_TireParams", count = 6 };
        config.wheelAngularVelocityProperty = new MaterialProperty("_AngularVelocity");
        config.drivingLightsProperty = new MaterialFloatProperty { name = "_Lights", componentIndex = 0 };
        config.brakingLightsProperty = new MaterialFloatProperty { name = "_Lights", componentIndex = 1 };
        config.reversingLightsProperty = new MaterialFloatProperty { name = "_Lights", componentIndex = 2 };
        config.turningLightsProperty = new MaterialFloatProperty { name = "_Turning", componentIndex = -1 };
        // Unlike the entries above, which are only property names, this one builds a material from
        // a shader asset.
        config.wheelMotionProxyMaterial = new Material(StandIn.CreateAsset<Shader>("Car/WheelMotionProxy"));
        config.wheelMotionAngularVelocityScale = 0.1f;
        config.wheelMotionAngularVelocityMin = 20f;
        // Must equal the name RegisterAssets gives to CarLayer.
        config.carLayerName = "Car";
        config.lodGroupPercentages = new[] { 0.5f, 0.1f, 0.01f };

        // Primary colour, secondary colour and paint type, shared by body and bumper, which both
        // add Livery. Window, lights, rim and caliper each take their own smaller set.
        const MasterMaterialDefinition.Ability paint = MasterMaterialDefinition.Ability.PrimaryColor | MasterMaterialDefinition.Ability.SecondaryColor | MasterMaterialDefinition.Ability.PaintType;
        // The type strings are the keys used by masterMaterialType in partMaterialDefinitions and
        // in the vinyl wrap groups. "body" and "bumper" are the only two with Livery and the only
        // two with a wrap group.
        config.masterMaterialDefinitions = new[]
        {
            Master("body", paint | MasterMaterialDefinition.Ability.Livery),
            Master("bumper", paint | MasterMaterialDefinition.Ability.Livery),
            Master("window", MasterMaterialDefinition.Ability.PrimaryColor | MasterMaterialDefinition.Ability.PaintType | MasterMaterialDefinition.Ability.Glass),
            Master("lights", MasterMaterialDefinition.Ability.Lights),
            Master("rim", MasterMaterialDefinition.Ability.PrimaryColor | MasterMaterialDefinition.Ability.SecondaryColor),
            Master("caliper", MasterMaterialDefinition.Ability.PrimaryColor),
        };
        // Each location format takes the asset name given to LoadPart. Body and blob shadow are
        // the two definitions with useModelRoot set.
        config.partDefinitions = new[]
        {
            Definition("body", "Cars/Body/{0}", PartDefinition.BehaviourType.Body, true),
            Definition("spoiler", "Cars/Spoiler/{0}", PartDefinition.BehaviourType.Body, false),
            Definition("suspension", "Cars/Suspension/{0}", PartDefinition.BehaviourType.Suspension, false),
            Definition("blobshadow", "Cars/Shadow/{0}", PartDefinition.BehaviourType.BlobShadow, true),
            Definition("tire", "Wheels/Tire/{0}", PartDefinition.BehaviourType.WheelTire, false),
            Definition("rim", "Wheels/Rim/{0}", PartDefinition.BehaviourType.WheelRim, false),
            Definition("rotor", "Wheels/Rotor/{0}", PartDefinition.BehaviourType.WheelBrakeRotor, false),
            Definition("caliper", "Wheels/Caliper/{0}", PartDefinition.BehaviourType.WheelBrakeCaliper, false),
        };
        // Renderer names are tested against namePattern, by prefix for StartWith and by whole name
        // for Equals. Body and bumper carry maxLodLevel 2, and windows carry noShadows.
        config.partMaterialDefinitions = new[]
        {
            new PartMaterialDefinition { namePattern = "body", matchMethod = PartMaterialDefinition.MatchMethod.StartWith, masterMaterialType = "body", maxLodLevel = 2 },
            new PartMaterialDefinition { namePattern = "bumper", matchMethod = PartMaterialDefinition.MatchMethod.StartWith, masterMaterialType = "bumper", maxLodLevel = 2 },
            new PartMaterialDefinition { namePattern = "window_", matchMethod = PartMaterialDefinition.MatchMethod.StartWith, masterMaterialType = "window", noShadows = true },
            new PartMaterialDefinition { namePattern = "lights_", matchMethod = PartMaterialDefinition.MatchMethod.StartWith, masterMaterialType = "lights" },
            new PartMaterialDefinition { namePattern = "spokes", matchMethod = PartMaterialDefinition.MatchMethod.Equals, masterMaterialType = "rim" },
            new PartMaterialDefinition { namePattern = "caliper_", matchMethod = PartMaterialDefinition.MatchMethod.StartWith, masterMaterialType = "caliper" },
        };

        var paints = new CarPaintUtility();
        // The order of these names fixes the values the loop gives each one.
        string[] paintFields = { "m_solidCarPaint", "m_metallicCarPaint", "m_candyCarPaint", "m_pearlescentCarPaint", "m_matteCarPaint", "m_chromeCarPaint", "m_satinCarPaint", "m_normalGlassTint", "m_pearlescentGlassTint" };
        for (var i = 0; i < paintFields.Length; i++)
        {
            // Roughness climbs by 0.1 per entry. Metalness is 1 only for metallic (i = 1) and
            // chrome (i = 5), and clearcoat is 1 except for matte (i = 4). Chrome thus gets
            // roughness 0.5, metalness 1, clearcoat 1, and matte gets roughness 0.4, metalness 0,
            // clearcoat 0.
            StandIn.SetField(paints, paintFields[i], Paint(0.1f * i, i == 1 || i == 5 ? 1f : 0f, i == 4 ? 0f : 1f));
        }
        config.carPaintUtility = paints;
        return config;
    }

    static VinylSystemConfig CreateVinylSystemConfig()
    {
        var config = ScriptableObject.CreateInstance<VinylSystemConfig>();
        config.version = 1;
        config.maxLayersCount = 8;
        // Wrap groups exist only for the two master types with the Livery ability: body at 256 and
        // bumper at 128.
        config.wrapGroups = new[]
        {
            new VinylSystemConfig.VinylWrapGroup { masterMaterialType = "body", textureSize = 256 },
            new VinylSystemConfig.VinylWrapGroup { masterMaterialType = "bumper", textureSize = 128 },
        };
        // These are the same prefixes RegisterAssets puts before each vinyl name, so a layer's
        // texture name such as "stripe" lands on a registered asset.
        config.texturesLocation = "Vinyls/Textures/";
        config.previewsLocation = "Vinyls/Previews/";
        config.previewMaterial = new Material(StandIn.CreateAsset<Shader>("UI/VinylPreview"));
        config.workerProjectionShader = StandIn.CreateAsset<Shader>("Hidden/VinylProjection");
        config.workerClearShader = StandIn.CreateAsset<Shader>("Hidden/VinylClear");
        config.workerDilateShader = StandIn.CreateAsset<Shader>("Hidden/VinylDilate");
        config.workerDilateComputeShader = StandIn.CreateAsset<ComputeShader>("VinylDilate");
        config.workerUnloadReferencesTimeout = 5f;
        // Matches the "suspension" part type in partDefinitions.
        config.excludedPartTypes = new[] { "suspension" };
        config.gammaCorrection = true;
        // Three vinyl paints built like the car paints, with roughness 0.35, 0.85 and 0.3,
        // metalness only on the last, and no clearcoat on the second.
        config.vinylPaint = new[] { Paint(0.35f, 0f, 1f), Paint(0.85f, 0f, 0f), Paint(0.3f, 1f, 1f) };
        config.Dxt5Resources = new Dxt5Resources { compressShader = StandIn.CreateAsset<ComputeShader>("Dxt5Compress") };
        config.CompressionQuality = CompressionQuality.Normal;
        return config;
    }

    static void CreateSuspension(GameObject suspension)
    {
        // The rigging sits on the prefab root and the constraints on a "constraints" child. Their
        // arrays are collected in the loop and set once after it.
        var rigging = suspension.AddComponent<CarSuspensionRigging>();
        var constraints = Child(suspension, "constraints", Vector3.zero).gameObject.AddComponent<CarSuspensionConstraints>();
        var datas = new List<SuspensionData>();
        var lookAts = new List<CarSuspensionConstraints.LookAtConstraint>();
        // Each wheel gets a damper, a hub-to-suspension and a hub transform, all at the prefab
        // origin and suffixed with the wheel's short name (e.g. "damper_fl"). It also gets a
        // look-at constraint whose source is the hub and whose target is the damper.
        foreach (var (name, id) in new[] { ("fl", CarWheelID.FrontLeft), ("fr", CarWheelID.FrontRight), ("rl", CarWheelID.RearLeft), ("rr", CarWheelID.RearRight) })
        {
            var data = new SuspensionData
            {
                wheelID = id,
                damperTransform = Child(suspension, "damper_" + name, Vector3.zero),
                hubToSuspensionTransform = Child(suspension, "hub_to_suspension_" + name, Vector3.zero),
                hubTransform = Child(suspension, "hub_" + name, Vector3.zero),
            };
            datas.Add(data);
            lookAts.Add(new CarSuspensionConstraints.LookAtConstraint { target = data.damperTransform, source = data.hubTransform });
        }
        StandIn.SetField(rigging, "m_suspensionDatas", datas.ToArray());
        StandIn.SetField(rigging, "m_frontAxisTransform", Child(suspension, "front_axis", Vector3.zero));
        StandIn.SetField(rigging, "m_rearAxisTransform", Child(suspension, "rear_axis", Vector3.zero));
        // The suspension's one renderer, "suspension_arms", matches no part material pattern.
        StandIn.SetField(rigging, "m_renderer", Part(suspension, "suspension_arms", Box(new Vector3(1.6f, 0.1f, 0.1f)), Vector3.zero));
        StandIn.SetField(constraints, "m_lookAtConstraints", lookAts.ToArray());
    }

    static GameObject Prefab(string path, string name)
    {
        // The object is registered empty. Callers then hang children off the returned reference,
        // so it gains its parts after registration.
        var prefab = new GameObject(name);
        StandIn.RegisterAsset(path, prefab);
        return prefab;
    }

    static Transform Child(GameObject parent, string name, Vector3 localPosition)
    {
        var child = new GameObject(name).transform;
        // Passing false keeps the child's local values, so the localPosition set next is relative
        // to the parent.
        child.SetParent(parent.transform, false);
        child.localPosition = localPosition;
        return child;
    }

    static MeshRenderer Part(GameObject parent, string name, Mesh mesh, Vector3 localPosition)
    {
        var child = Child(parent, name, localPosition).gameObject;
        child.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = child.AddComponent<MeshRenderer>();
        // Each part gets its own Standard-shader material named after the part, so no two
        // renderers share one.
        renderer.sharedMaterial = new Material(StandIn.CreateAsset<Shader>("Standard")) { name = name };
        return renderer;
    }

    static MasterMaterialDefinition Master(string type, MasterMaterialDefinition.Ability ability)
    {
        // The shader is looked up per type as "Car/" + type, and "_PaintParams" starts at zero.
        var material = new Material(StandIn.CreateAsset<Shader>("Car/" + type)) { name = type };
        material.SetVector(Shader.PropertyToID("_PaintParams"), Vector4.zero);
        return new MasterMaterialDefinition { type = type, material = material, ability = ability };
    }

    static PartDefinition Definition(string type, string locationFormat, PartDefinition.BehaviourType behaviourType, bool useModelRoot)
    {
        return new PartDefinition { type = type, locationFormat = locationFormat, behaviourType = behaviourType, useModelRoot = useModelRoot };
    }

    // A paint whose colour modifiers keep the colour as it is.
    static CarPaint Paint(float roughness, float metalness, float clearcoat)
    {
        // A 0.5 grey add-minus colour with unit multipliers and an alphaBias of 1, used for both
        // the primary and the secondary modifier.
        var keep = new ColorModifier { addMinusColor = new Color(0.5f, 0.5f, 0.5f), saturationMultiplier = 1f, brightnessMultiplier = 1f, alphaBias = 1f };
        var paint = StandIn.SetField(new CarPaint(), "m_colorModifier", keep);
        paint = StandIn.SetField(paint, "m_secondaryColorModifier", keep);
        paint = StandIn.SetField(paint, "m_roughness", roughness);
        paint = StandIn.SetField(paint, "m_metalness", metalness);
        return StandIn.SetField(paint, "m_clearcoat", clearcoat);
    }

    // Blank placeholder meshes: a box, and a tire ring around the X axis between the rim and the outer radius.
    static Mesh Box(Vector3 size)
    {
        var vertices = new Vector3[8];
        var uv = new Vector2[8];
        for (var i = 0; i < 8; i++)
        {
            // Bits 0, 1 and 2 of the index choose the sign on x, y and z, so i = 5 (binary 101)
            // gives (+x/2, -y/2, +z/2). The UV takes bits 0 and 1, so i = 5 maps to (1, 0).
            vertices[i] = Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
            uv[i] = new Vector2(i & 1, (i >> 1) & 1);
        }
        // 36 indices make twelve triangles, two per face, in this order: -z (0-3), +z (4-7), -y
        // (0, 1, 4, 5), +y (2, 3, 6, 7), -x (even indices), +x (odd indices).
        int[] triangles = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        return Mesh("box", vertices, uv, triangles);
    }

    static Mesh Tire(float rimRadius, float outerRadius, float width)
    {
        const int segments = 8;
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        for (var i = 0; i < segments; i++)
        {
            // Ring points are Vector3.up turned about the X axis in 45-degree steps (360 / 8), so
            // the tire's axle is X.
            var direction = Quaternion.AngleAxis(360f * i / segments, Vector3.right) * Vector3.up;
            // Each segment adds four vertices: rim then outer at x = -width/2, then rim then outer
            // at +width/2. Segment i therefore owns indices i*4 to i*4+3.
            foreach (var x in new[] { -width * 0.5f, width * 0.5f })
            {
                vertices.Add(direction * rimRadius + Vector3.right * x);
                vertices.Add(direction * outerRadius + Vector3.right * x);
            }
            // a and b are this segment's two outer vertices, and c and d are the next segment's.
            // The modulo wraps the last segment back to the first: i = 7 gives a = 29, b = 31, c =
            // 1, d = 3. Only the outer tread is triangulated, 16 triangles in all.
            int a = i * 4 + 1, b = i * 4 + 3, c = (i + 1) % segments * 4 + 1, d = (i + 1) % segments * 4 + 3;
            triangles.AddRange(new[] { a, c, b, b, c, d });
        }
        // UVs are all zero. The outer points straight up, down, forward and back give bounds of
        // about 0.225 x 0.682 x 0.682.
        return Mesh("tire", vertices.ToArray(), new Vector2[vertices.Count], triangles.ToArray());
    }

    static Mesh Mesh(string name, Vector3[] vertices, Vector2[] uv, int[] triangles)
    {
        // The initialiser assigns vertices before triangles, which Unity needs because triangle
        // indices are checked against the vertex count already set.
        var mesh = new Mesh { name = name, vertices = vertices, uv = uv, triangles = triangles };
        // Each normal points from the mesh origin through its vertex, so a box corner gets the
        // diagonal rather than a face normal.
        mesh.normals = System.Array.ConvertAll(vertices, v => v.normalized);
        mesh.RecalculateBounds();
        return mesh;
    }
}
