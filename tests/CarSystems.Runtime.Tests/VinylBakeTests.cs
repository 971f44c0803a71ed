/*
 * Drives the vinyl bake through CarScene frames and checks it by reading the command log that
 * StandIn records, filtered by name through Commands. Tests cover baking a registered car's livery
 * into compressed or copied textures, the job chain that groups and batches layer fragments, the
 * single-colour DXT tables, texture load and unload timing, unknown raw ids and a bake held during
 * edit mode. The constructor hooks raw-layer lookups to CarHost before each test.
 */
using System.Linq;
using CarModelSystem;
using Dxt5GpuCompression;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using VinylSystem;
using VinylSystem.Jobs;
using Xunit;

public class VinylBakeTests : CarScene
{
    public VinylBakeTests()
    {
        // Every test needs this hook so the kernel can turn a layer's rawId into textures.
        VinylSystemKernel.onTryGetRawLayerAction = CarHost.TryGetRawLayer;
    }

    static StandIn.Command[] Commands(string name) => StandIn.executedCommands.Where(c => c.name == name).ToArray();

    /// <summary>
    /// Argument 5 of a recorded DrawMesh holds its MaterialPropertyBlock; draw counts DrawMesh
    /// commands in recorded order, so 0 is the first draw.
    /// </summary>
    static MaterialPropertyBlock DrawBlock(int draw) => (MaterialPropertyBlock)Commands("DrawMesh")[draw].args[5];

    [Fact]
    public void KernelBakesARegisteredCarsLiveryIntoCompressedOrCopiedTextures()
    {
        LoadNow("body");
        // Both parts get solid blue paint, (0, 0, 1), which reappears as colour slot [0, 2] of the
        // bumper draw checked below.
        car.materials.Setup("body", new MaterialVectorSetupData(new CarPaintColor(0f, 0f, 1f), CarPaintType.Solid));
        car.materials.Setup("bumper", new MaterialVectorSetupData(new CarPaintColor(0f, 0f, 1f), CarPaintType.Solid));
        var stripe = new VinylLayer { rawId = 1, isSymmetry = true, groupMask = 1, position = new Vector3(0.5f, 0f, 0f) };
        var flag = new VinylLayer { rawId = 2, groupMask = 2 };
        car.livery.AddLayer(stripe);
        car.livery.AddLayer(flag);
        Frames(4);

        var livery = car.livery;
        Assert.True(livery.IsReady);
        Assert.Equal((TextureFormat.DXT5, 256), (livery.TextureArray[0].format, livery.TextureArray[0].width));
        Assert.Same(livery.TextureArray[0], Block(Renderer("body_shell")).GetTexture(Id("_LiveryTex")));
        Assert.Same(livery.MaterialPropertiesArray[1], Block(Renderer("bumper_front")).GetTexture(Id("_LiveryPBRTex")));

        var draws = Commands("DrawMesh");
        Assert.Equal(new object[] { "body", 1, "bumper", 4 }, draws.SelectMany(d => new[] { ((Mesh)d.args[0]).name, d.args[4] }));
        Near(new Vector3(1.8f, 0.9f, 4.4f), ((Mesh)draws[0].args[0]).bounds.size);
        // The symmetric stripe fills two texture slots, stripe and stripe_flipped, and slot 1
        // takes the render matrix with both GetRenderMatrix flags set.
        var symmetric = DrawBlock(0);
        Assert.Equal(new[] { "stripe", "stripe_flipped" }, new[] { 0, 1 }.Select(i => symmetric.GetTexture(VinylSystemConfig.TexPropertyIDs[i]).name));
        Assert.Equal(stripe.GetRenderMatrix(true, true), symmetric.GetMatrix(VinylSystemConfig.MatrixPropertyIDs[1]));
        Near(Color.white, symmetric.GetColor(VinylSystemConfig.ColorPropertyIDs[1, 0]));
        var threeColours = DrawBlock(1);
        Near(Color.blue, threeColours.GetColor(VinylSystemConfig.ColorPropertyIDs[0, 2]));
        Assert.Equal(VinylSystemConfig.Materials[2].x, threeColours.GetFloat(VinylSystemConfig.MetalnessPropertyIDs[0, 2]));

        var compress = VinylSystemConfig.config.Dxt5Resources.compressShader;
        // Each compress dispatch adds its two group counts, so the eight values are four
        // dispatches: two of 8 by 8 and two of 4 by 4.
        Assert.Equal(new[] { 8, 8, 8, 8, 4, 4, 4, 4 }, Commands("DispatchCompute").Where(c => Equals(c.args[0], compress)).SelectMany(c => new[] { (int)c.args[2], (int)c.args[3] }));
        Assert.Equal(new[] { 256, 256, (int)CompressionQuality.Normal, 1 }, (int[])Commands("SetBufferData")[0].args[1]);
        Assert.Contains(Commands("CopyTexture"), c => c.args[1].Equals((UnityEngine.Rendering.RenderTargetIdentifier)livery.MaterialPropertiesArray[1]));

        ((VinylWorker)VinylSystemKernel.instance.worker).EnableVinylCompression(false);
        // Turning compression off switches the format to RGBA32 at once, and the renderer binding
        // already points at the current texture; the rebake happens on the next frame.
        Assert.Equal(TextureFormat.RGBA32, livery.TextureArray[0].format);
        Assert.Same(livery.TextureArray[0], Block(Renderer("body_shell")).GetTexture(Id("_LiveryTex")));
        Frames(1);
        Assert.True(livery.IsReady);
        Assert.DoesNotContain(Commands("DispatchCompute"), c => Equals(c.args[0], compress));
        Assert.Equal(2, Commands("Blit").Length);
        Assert.Equal(4, Commands("CopyTexture").Length);
    }

    [Fact]
    public void BatchingJobsSplitGroupsByColourModeAndDrawCount()
    {
        var fragments = new NativeList<LayerFragment>(Allocator.Persistent);
        // A fragment joins group g when its mask has bit g set, so group 0 takes fragments 0 to 3,
        // group 1 takes 2 and 4, and group 2 takes 5 to 8.
        foreach (var (mask, symmetric, oneColor) in new[] { (1, 1, 1), (1, 0, 1), (3, 0, 1), (1, 0, 0), (2, 1, 1), (4, 0, 1), (4, 0, 1), (4, 0, 1), (4, 1, 1) })
        {
            fragments.Add(new LayerFragment { groupMask = mask, isSymmetry = (byte)symmetric, isOneColor = (byte)oneColor });
        }
        var groupList = new NativeList<int>(Allocator.Persistent);
        var batches = new NativeList<LayerBatch>(Allocator.Persistent);
        var layerBarriers = new NativeArray<int>(3, Allocator.Persistent);
        var batchBarriers = new NativeArray<int>(3, Allocator.Persistent);
        for (var group = 0; group < 3; group++)
        {
            var handle = new LayerGroupFilterJob { groupIndex = group, layerArray = fragments }.ScheduleAppend(groupList, fragments.Length, 64, default);
            // The barrier stores the list length reached after this group, giving cumulative ends
            // 4, 6, 10 for layers and 2, 3, 5 for batches.
            handle = new WriteGroupBarrierJob<int> { index = group, array = groupList.AsDeferredJobArray(), lengthArray = layerBarriers }.Schedule(handle);
            handle = new LayerGroupBatchingJob
            {
                passMatrix = VinylSystemConfig.PassMatrix,
                maxDrawCountPerBatch = VinylSystemConfig.MaxDrawCountPerBatch,
                layerGroupIndex = group,
                layerGroupBarrierArray = layerBarriers,
                layerGroupArray = groupList.AsDeferredJobArray(),
                layerArray = fragments.AsArray(),
                batchGroupList = batches,
            }.Schedule(handle);
            new WriteGroupBarrierJob<LayerBatch> { index = group, array = batches.AsDeferredJobArray(), lengthArray = batchBarriers }.Schedule(handle).Complete();
        }

        Assert.Equal(new[] { 0, 1, 2, 3, 2, 4, 5, 6, 7, 8 }, groupList.AsArray().ToArray());
        Assert.Equal(new[] { 4, 6, 10 }, layerBarriers.ToArray());
        Assert.Equal(new[] { 2, 3, 5 }, batchBarriers.ToArray());
        // Offsets index groupList: fragments 0, 1, 2 share a batch though only 0 is symmetric,
        // while fragment 3, not one-colour, gets its own batch and passId; group 2 splits
        // symmetric fragment 8 from 5, 6 and 7.
        Assert.Equal(new[] { (0, 3, 3), (3, 1, 4), (4, 2, 2), (6, 3, 2), (9, 1, 1) }, batches.AsArray().ToArray().Select(b => (b.offset, b.length, b.passId)));
    }

    [Fact]
    public void DxtTablesHoldTheClosestSingleColourEndpoints()
    {
        var (match5, match6) = Dxt5CompressionHelper.BuildDxtTables();
        // Each table holds 256 entries of two endpoints, read by Entry at value * 2 and value * 2
        // + 1; 0 and 255 map to the extremes, while 128 gives unequal endpoints.
        uint[] table5 = new uint[512], table6 = new uint[512];
        match5.GetData(table5);
        match6.GetData(table6);

        (uint, uint) Entry(uint[] table, int value) => (table[value * 2], table[value * 2 + 1]);
        Assert.Equal((0u, 0u), Entry(table5, 0));
        Assert.Equal((31u, 31u), Entry(table5, 255));
        Assert.Equal((15u, 17u), Entry(table5, 128));
        Assert.Equal((63u, 63u), Entry(table6, 255));
        Assert.Equal((32u, 31u), Entry(table6, 128));
    }

    [Fact]
    public void TexturesAreRequestedLoadedAFrameLaterAndUnloadedWhenUnused()
    {
        var provider = ScriptableObject.CreateInstance<CountingProvider>();
        StandIn.SetField(VinylSystemConfig.config, "m_resourceProvider", provider);
        car.livery.AddLayer(new VinylLayer { rawId = 1, isSymmetry = true });
        // No load is requested in the first frame; the second requests two, stripe and its flipped
        // texture, and the livery is only ready a frame later.
        Frames(1);
        Assert.Equal(0, provider.asyncLoads);
        Frames(1);
        Assert.Equal(2, provider.asyncLoads);
        Assert.False(car.livery.IsReady);
        Frames(1);
        Assert.True(car.livery.IsReady);
        Assert.Equal("stripe", DrawBlock(0).GetTexture(VinylSystemConfig.TexPropertyIDs[0]).name);

        Frames(280);
        Assert.Empty(StandIn.unloadedAssets);
        Frames(30);
        Assert.Equal(new[] { "stripe", "stripe_flipped" }, StandIn.unloadedAssets.Select(t => t.name).OrderBy(n => n));
    }

    [Fact]
    public void UnknownRawIdIsBakedBlankAndCheckedAgain()
    {
        // Raw id 99 is not resolved, so the bake uses the black texture, clears the layer's
        // colours and leaves RefID dirty so the id is checked again.
        var unknown = new VinylLayer { rawId = 99, colors = new[] { Color.red } };
        car.livery.AddLayer(unknown);
        Frames(1);

        Assert.True(car.livery.IsReady);
        Assert.Null(unknown.colors);
        Assert.True(unknown.IsDirty(VinylLayer.DirtyMode.RefID));
        Assert.Same(Texture2D.blackTexture, DrawBlock(0).GetTexture(VinylSystemConfig.TexPropertyIDs[0]));
    }

    [Fact]
    public void BakeHeldWhileThePartsLoadInEditModeIsForcedByCompleteEditLivery()
    {
        // Zero async loads per update keeps the spoiler part from loading, holding the bake during
        // editing until CompleteEditLivery forces it.
        CarModelSystem.Data.CarModelConfig.config.maxAsyncLoadRequestPerUpdate = 0;
        car.LoadPart("spoiler", "wing");
        var editor = VinylSystemKernel.instance.editor;
        editor.StartEditLivery(car);
        editor.CreateNewLayer(2);
        Frames(5);
        Assert.False(car.livery.IsReady);
        Assert.Empty(Commands("DrawMesh"));

        editor.CompleteEditLivery();
        Assert.True(car.livery.IsReady);
        Assert.Equal("flag", DrawBlock(0).GetTexture(VinylSystemConfig.TexPropertyIDs[0]).name);
    }
}
