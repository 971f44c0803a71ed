/*
 * Exercises the livery editor on a CarScene car, plus the VinylLayer data class on its own.
 * StartEditLivery must come before layer work and StartEditLayer before the editing-layer setters;
 * calls out of order are refused and logged to errors. Tests cover layer order and limits, setters
 * and their clamping, placing and picking layers by screen position, preview materials, dirty
 * tracking, deep copies and flip or mirror matrices.
 */
using System.Collections.Generic;
using UnityEngine;
using VinylSystem;
using Xunit;

public class VinylEditorTests : CarScene
{
    VinylWrapEditor editor => VinylSystemKernel.instance.editor;
    /// <summary>
    /// Centre of StandIn's screen size in pixels, used as the hit point for placement and picking.
    /// </summary>
    static readonly Vector2 ScreenCentre = new Vector2(StandIn.screenWidth * 0.5f, StandIn.screenHeight * 0.5f);

    [Fact]
    public void LiveryEditSessionChangesLayersAndInvalidatesTheLivery()
    {
        Frames(1);
        Assert.True(car.livery.IsReady);
        editor.StartEditLivery(car);
        var stripe = editor.CreateNewLayer(1);
        Assert.False(car.livery.IsReady);
        Assert.Equal(VinylSystemConfig.config.version, stripe.version);
        editor.StartEditLayer(stripe);
        var copy = editor.DuplicateEditingLayer();
        var flag = editor.CreateNewLayer(2);
        Assert.Equal(new[] { stripe, copy, flag }, editor.GetVinylLayers());

        editor.MoveLayer(flag, 0);
        Assert.Equal(new[] { flag, stripe, copy }, editor.GetVinylLayers());
        // Index 3 is past the three layers, so MoveLayer throws with this message.
        Assert.Equal("index is out of range.", Assert.Throws<System.Exception>(() => editor.MoveLayer(3, 0)).Message);
        var replacement = new VinylLayer { rawId = 1 };
        editor.ReplaceEditingLayer(replacement);
        // Stripe was the editing layer and sits at index 1 after the move, so the replacement
        // takes that slot and the editing index stays 1.
        Assert.Same(replacement, editor.GetLayer(1));
        Assert.Equal(1, editor.indexOfEditingLayer);
        editor.RemoveLayer(copy);
        Assert.Equal(new[] { flag, replacement }, editor.GetVinylLayers());

        editor.StartEditLayer(flag);
        editor.SetFlipToEditingLayer(true, true);
        editor.SetSymmetryToEditingLayer(true);
        editor.SetPassThroughToEditingLayer(true);
        editor.SetColorsToEditingLayer(new[] { Color.red, Color.white, Color.blue }, new[] { 0, 0, 0 });
        editor.SetColorToEditingLayer(Color.green, 2, 1);
        // Colour index 3 is past the three colours, so the colours and material props keep what
        // the index 1 call set.
        editor.SetColorToEditingLayer(Color.green, 2, 3);
        editor.SetRawIdToEditingLayer(7);
        editor.SetGroupMaskToEditingLayer(0);
        editor.SetGroupMaskToEditingLayer(1, true);
        // Scale components are held within 0.5 to 3, so 4 becomes 3; the next call's result, (1.5,
        // 1.5), sits at the lower bound on both axes.
        editor.ScaleEditingLayer(new Vector2(2f, 4f), 0.5f, 3f);
        Assert.Equal(new Vector2(2f, 3f), flag.scale);
        Assert.Equal(new Vector2(1.5f, 1.5f), editor.ScaleEditingLayer(-2f, 1.5f, 3f, true));
        car.transform.parent.rotation = Quaternion.AngleAxis(90f, Vector3.up);
        // With the car turned 90 degrees about up, a 90-degree world rotation is stored as
        // identity, so layer rotation is relative to the car.
        editor.SetRotationToEditingLayer(Quaternion.AngleAxis(90f, Vector3.up));
        editor.RotateEditingLayer(30f);

        Assert.True(flag.isHorizontalFlip && flag.isSymmetry && flag.isPassThrough && !flag.isVerticalFlip);
        Assert.Equal(new[] { Color.red, Color.green, Color.blue }, flag.colors);
        Assert.Equal(new[] { 0, 2, 0 }, flag.materialProps);
        Assert.Equal((7, 2, 30f), (flag.rawId, flag.groupMask, flag.angle));
        Assert.True(Quaternion.identity == flag.rotation);

        // Two layers remain, so the loop adds layers until maxLayersCount is reached, and
        // IsMaxCountLayers turns true only then.
        for (var count = 2; count < VinylSystemConfig.config.maxLayersCount; count++)
        {
            Assert.False(editor.IsMaxCountLayers());
            editor.CreateNewLayer(1);
        }
        Assert.True(editor.IsMaxCountLayers());
        editor.RemoveAllLayers();
        Assert.Empty(car.livery.layers);
        Assert.Null(editor.editingLayer);
    }

    [Fact]
    public void ScreenPositionPlacesTheLayerOnTheWrapColliderOrAsksToRemoveIt()
    {
        // Turned 180 degrees, the car's local z runs against world z, so local z 2.3 shows as
        // world z -2.3.
        car.transform.parent.rotation = Quaternion.AngleAxis(180f, Vector3.up);
        editor.StartEditLivery(car);
        var layer = editor.CreateNewLayer(1);
        editor.StartEditLayer(layer);

        editor.SetScreenSpacePositionToEditingLayer(Camera.main, ScreenCentre, out var remove);
        Assert.False(remove);
        Near(new Vector3(0f, 0.45f, 2.3f), layer.position);
        Near(new Vector3(0f, 1.2f, -2.3f), editor.GetWorldSpacePositionOfEditingLayer());
        Near(ScreenCentre, editor.GetScreenSpacePositionOfEditingLayer(Camera.main));

        // Screen point (0, 0) misses the wrap collider, so remove is set and the position stays
        // where the previous call put it.
        editor.SetScreenSpacePositionToEditingLayer(Camera.main, Vector2.zero, out remove);
        Assert.True(remove);
        Near(new Vector3(0f, 0.45f, 2.3f), layer.position);
    }

    [Fact]
    public void PickingReturnsTheTopmostLayerUnderTheScreenPosition()
    {
        editor.StartEditLivery(car);
        var bottom = editor.CreateNewLayer(1);
        var top = editor.CreateNewLayer(2);
        var aside = editor.CreateNewLayer(1);
        foreach (var layer in new[] { bottom, top })
        {
            editor.SetScreenSpacePositionToLayer(Camera.main, ScreenCentre, layer);
        }
        editor.SetScreenSpacePositionToLayer(Camera.main, ScreenCentre + new Vector2(100f, 0f), aside);

        // At a shared point the layer later in the list wins, so after moving top to index 0
        // bottom is picked; a point hitting no layer gives null.
        Assert.Same(top, editor.GetLayerByScreenSpacePosition(Camera.main, ScreenCentre));
        editor.MoveLayer(top, 0);
        Assert.Same(bottom, editor.GetLayerByScreenSpacePosition(Camera.main, ScreenCentre));
        Assert.Same(aside, editor.GetLayerByScreenSpacePosition(Camera.main, ScreenCentre + new Vector2(100f, 0f)));
        Assert.Null(editor.GetLayerByScreenSpacePosition(Camera.main, new Vector2(10f, 10f)));
    }

    [Fact]
    public void EditsWithoutALiveryOrALayerAreRefused()
    {
        Assert.Null(editor.CreateNewLayer(1));
        editor.StartEditLayer(new VinylLayer());
        editor.AddLayers(new List<VinylLayer> { new VinylLayer() });
        editor.StartEditLivery(car);
        editor.SetSymmetryToEditingLayer(true);
        Assert.Null(editor.DuplicateEditingLayer());
        Assert.Empty(car.livery.layers);
        // The first three calls come before StartEditLivery and the last two before any
        // StartEditLayer, so five messages are logged and no layer is added.
        Assert.Equal(new[] { "No editing livery. Call StartEditLivery before", "No editing livery. Call StartEditLivery before", "No editing livery. Call StartEditLivery before", "No editing layer. Call StartEditLayer before", "No editing layer. Call StartEditLayer before" }, errors);

        editor.StartEditLayer(editor.CreateNewLayer(1));
        // Both ReplaceAllLayers and CompleteEditLivery end layer editing.
        editor.ReplaceAllLayers(new List<VinylLayer> { new VinylLayer() });
        Assert.False(editor.isLayerEditing);
        editor.StartEditLayer(editor.GetLayer(0));
        editor.CompleteEditLivery();
        Assert.False(editor.isLayerEditing);
    }

    [Fact]
    public void PreviewsLoadFromTheConfigsLocationsAndTakeOneOrThreeColours()
    {
        Assert.Equal("stripe", VinylSystemKernel.LoadTexture("stripe").name);
        Assert.Equal("stripe_preview", VinylSystemKernel.LoadPreviewTexture("stripe").name);

        var material = VinylSystemKernel.CreatePreviewMaterial();
        Assert.NotSame(VinylSystemConfig.config.previewMaterial, material);
        Assert.Same(VinylSystemConfig.config.previewMaterial.shader, material.shader);

        // Three colours enable LIVERY_UI_LAYER_3COLORS and fill the UI colour slots by index; one
        // colour disables it again.
        VinylSystemKernel.SetupPreviewMaterial(material, new[] { Color.red, Color.green, Color.blue });
        Assert.True(material.IsKeywordEnabled("LIVERY_UI_LAYER_3COLORS"));
        Assert.Equal(Color.blue, material.GetColor(VinylSystemConfig.UIColorPropertyIDs[2]));
        VinylSystemKernel.SetupPreviewMaterial(material, new[] { Color.white });
        Assert.False(material.IsKeywordEnabled("LIVERY_UI_LAYER_3COLORS"));
        Assert.Equal(Color.white, material.GetColor(VinylSystemConfig.UIColorPropertyIDs[0]));
    }
}

/// <summary>
/// Tests VinylLayer without a scene: dirty flags, defaults, copying and render matrices.
/// </summary>
public class VinylLayerTests
{
    [Fact]
    public void LayersTrackWhatChangedAndCopiesAreNewAndDeep()
    {
        var layer = new VinylLayer { colors = new[] { Color.red } };
        // A new layer starts dirty in both modes, with group mask -1 and unit scale.
        Assert.True(layer.IsDirty(VinylLayer.DirtyMode.RefID) && layer.IsDirty(VinylLayer.DirtyMode.Transformation));
        Assert.Equal((-1, Vector2.one), (layer.groupMask, layer.scale));
        layer.ResetDirty();
        Assert.False(layer.IsDirty());

        // Changing rawId marks only RefID and changing angle only Transformation, so the two are
        // tracked separately.
        layer.rawId = 3;
        Assert.True(layer.IsDirty(VinylLayer.DirtyMode.RefID));
        Assert.False(layer.IsDirty(VinylLayer.DirtyMode.Transformation));
        layer.ResetDirty();
        layer.angle = 10f;
        Assert.False(layer.IsDirty(VinylLayer.DirtyMode.RefID));
        Assert.True(layer.IsDirty(VinylLayer.DirtyMode.Transformation));

        layer.ResetDirty();
        // Copy returns a layer that is dirty again and owns its colours array, since changing
        // copy.colors leaves the source red.
        var copy = layer.Copy();
        copy.colors[0] = Color.blue;
        Assert.True(copy.IsDirty(VinylLayer.DirtyMode.RefID) && copy.IsDirty(VinylLayer.DirtyMode.Transformation));
        Assert.Equal(Color.red, layer.colors[0]);
        Assert.True(layer.IsOneColor());
        Assert.False(new VinylLayer { colors = new[] { Color.red, Color.blue } }.IsOneColor());
    }

    [Fact]
    public void RenderMatrixFlipsLocallyAndMirrorsAcrossTheCarsCentre()
    {
        var layer = new VinylLayer { isHorizontalFlip = true, isVerticalFlip = true };
        layer.SetFinalMatrix(Matrix4x4.TRS(new Vector3(0.5f, 1f, 0f), Quaternion.identity, new Vector3(2f, 2f, 1f)));
        var corner = new Vector3(1f, 1f, 0f);

        // Flipping both axes maps corner (1, 1, 0) to (-1, -1, 0); scale 2 gives (-2, -2, 0) and
        // translation (0.5, 1, 0) gives (-1.5, -1, 0). The GetRenderMatrix flags change only x, to
        // 1.5 and -2.5.
        Near(new Vector3(-1.5f, -1f, 0f), layer.GetRenderMatrix(false, false).MultiplyPoint3x4(corner));
        Near(new Vector3(1.5f, -1f, 0f), layer.GetRenderMatrix(true, false).MultiplyPoint3x4(corner));
        Near(new Vector3(-2.5f, -1f, 0f), layer.GetRenderMatrix(true, true).MultiplyPoint3x4(corner));
    }

    /// <summary>
    /// Vector3 == compares within a small tolerance, so this helper accepts float rounding and
    /// reports both values on failure.
    /// </summary>
    static void Near(Vector3 expected, Vector3 actual) => Assert.True(expected == actual, $"expected {expected}, got {actual}");
}
