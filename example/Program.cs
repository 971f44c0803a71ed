/*
 * Main drives the run in a fixed order. Assets are registered before StandIn.Start, the scene is
 * built after it, and TryGetRawLayer is hooked into VinylSystemKernel before the editor asks for
 * layers. Between stages, Tick advances frames so part loading can finish, and the body gets its
 * own Tick before the other parts are requested. Report then reads back renderer property blocks,
 * wheel and shadow transforms, the livery state and the commands StandIn recorded.
 */
using System;
using System.Linq;
using CarModelSystem;
using UnityEngine;
using VinylSystem;

// Plays the host: registers the assets, starts the engine stand-in, builds the scene and ticks frames
// while the game loads, paints, lights and edits the car; then prints what came out.
public static class Program
{
    public static void Main()
    {
        CarHost.RegisterAssets();
        StandIn.Start();
        var car = CarHost.BuildScene();
        VinylSystemKernel.onTryGetRawLayerAction = CarHost.TryGetRawLayer;

        car.LoadPart("body", "coupe");
        Tick(car);
        car.LoadPart("suspension", "coupe");
        car.LoadPart("spoiler", "wing");
        car.LoadPart("blobshadow", "round");
        foreach (var (type, asset) in new[] { ("tire", "sport"), ("rim", "fivespoke"), ("rotor", "vented"), ("caliper", "twin") })
        {
            car.LoadPart(type, asset);
        }
        Tick(car);

        car.materials.Setup("body", new MaterialVectorSetupData(new CarPaintColor(0.6f, 0.8f, 0.7f), CarPaintType.Metallic));
        car.lights.SetDuration(0.1f, CarLightGroup.Driving);
        car.lights.SetState(true, CarLightGroup.Driving);
        foreach (var wheel in car.carWheels)
        {
            wheel.ApplyDesc(19f, 245f, 40f);
            wheel.SetupAngularVeloctyAngle(0.6f, 1f / 60f);
        }

        var editor = VinylSystemKernel.instance.editor;
        editor.StartEditLivery(car);
        // Layer 1 is the stripe and layer 2 the flag, the two ids TryGetRawLayer knows. Layer 1
        // goes to the screen centre, mirrored and scaled to 0.4. Layer 2 goes to 40% of the screen
        // height with group mask 1 << 1 = 2.
        editor.StartEditLayer(editor.CreateNewLayer(1));
        editor.SetScreenSpacePositionToEditingLayer(Camera.main, new Vector2(StandIn.screenWidth * 0.5f, StandIn.screenHeight * 0.5f));
        editor.SetSymmetryToEditingLayer(true);
        editor.ScaleEditingLayer(0.4f);
        editor.StartEditLayer(editor.CreateNewLayer(2));
        editor.SetScreenSpacePositionToEditingLayer(Camera.main, new Vector2(StandIn.screenWidth * 0.5f, StandIn.screenHeight * 0.4f));
        editor.SetGroupMaskToEditingLayer(1 << 1);
        editor.CompleteEditLayer();
        editor.CompleteEditLivery();
        Tick(car);

        Report(car);
        StandIn.Quit();
    }

    static void Tick(CarModel car)
    {
        // Runs at least ten frames and keeps going while parts are still loading. If loading ends
        // by frame 4 the loop still runs through frame 9, and if it ends at frame 25 the loop
        // stops there.
        for (var frame = 0; frame < 10 || car.IsCarPartsLoading; frame++)
        {
            StandIn.Frame();
        }
    }

    static void Report(CarModel car)
    {
        // Prints each renderer name once, preceded by how many renderers under the car carry it.
        Console.WriteLine("Parts: " + string.Join(", ", car.GetComponentsInChildren<MeshRenderer>().GroupBy(r => r.name).Select(g => $"{g.Count()} {g.Key}")));

        var block = new MaterialPropertyBlock();
        // Reads the property block of material slot 0 only.
        car.GetComponentsInChildren<MeshRenderer>().First(r => r.name == "body_shell").GetPropertyBlock(block, 0);
        Console.WriteLine($"Body colour: {block.GetColor(Shader.PropertyToID("_Color"))}, paint params {block.GetVector(Shader.PropertyToID("_PaintParams"))}, livery texture {((Texture2D)block.GetTexture(Shader.PropertyToID("_LiveryTex"))).format}");
        car.GetComponentsInChildren<MeshRenderer>().First(r => r.name == "lights_front").GetPropertyBlock(block, 0);
        Console.WriteLine($"Lights: {block.GetVector(Shader.PropertyToID("_Lights"))}, turning {block.GetFloat(Shader.PropertyToID("_Turning"))}");

        var wheel = car.carWheels[0];
        Console.WriteLine($"Front left wheel: tire mesh {wheel.tirePart.tireMesh.bounds.size}, stub axle at {wheel.stubAxle.localPosition}, total radius {wheel.totalRadius:F3}");
        // Find looks only at direct children, and Instantiate names a copy of "blob_shadow"
        // "blob_shadow(Clone)", so this expects the shadow directly under the car.
        Console.WriteLine($"Blob shadow scale: {car.transform.Find("blob_shadow(Clone)").localScale}");

        var commands = StandIn.executedCommands;
        Console.WriteLine($"Livery ready: {car.livery.IsReady}, {car.livery.layers.Count} layers, compressed {car.livery.ShouldCompressVinyls}");
        Console.WriteLine("Bake: " + string.Join(", ", commands.GroupBy(c => c.name).Select(g => $"{g.Count()} {g.Key}")));
        foreach (var draw in commands.Where(c => c.name == "DrawMesh"))
        {
            // The args follow the parameter order of CommandBuffer.DrawMesh, so index 0 is the
            // mesh and index 4 the shader pass.
            Console.WriteLine($"  draw {((Mesh)draw.args[0]).name} with pass {draw.args[4]}");
        }
    }
}
