using CarModelSystem;
using UnityEngine;
using Xunit;

public class TypeIdTests
{
    [Fact]
    public void NamesMakeCaseInsensitiveIdsThatConvertToAndFromUint()
    {
        // Strings convert to TypeID implicitly, names compare case-insensitively, and the uint id
        // converts back to an equal TypeID.
        TypeID body = "Body";
        Assert.Equal(new TypeID("BODY"), body);
        Assert.NotEqual(new TypeID("bumper"), body);
        Assert.True(body == new TypeID((uint)body));
        Assert.NotEqual(0u, body.id);
    }
}

public class PaintColorTests
{
    /// <summary>
    /// Neutral modifier: a 0.5 grey addMinusColor and unit multipliers leave the colour as it is,
    /// and alphaBias 1 gives alpha 1.
    /// </summary>
    static readonly ColorModifier Keep = new ColorModifier { addMinusColor = new Color(0.5f, 0.5f, 0.5f), saturationMultiplier = 1f, brightnessMultiplier = 1f, alphaBias = 1f };

    [Fact]
    public void RgbAndHsbRoundTrip()
    {
        var orange = CarPaintColor.FromColor(new Color(1f, 0.5f, 0f, 0.25f));
        // Hue runs 0..1, so orange at 30 degrees is 30/360.
        Assert.Equal(30f / 360f, orange.h, 5);
        Assert.Equal(1f, orange.s, 5);
        Assert.Equal(1f, orange.b, 5);
        Assert.Equal(new Color(1f, 0.5f, 0f, 0.25f), orange.ToColor());

        var gray = CarPaintColor.FromColor(new Color(0.5f, 0.5f, 0.5f));
        Assert.Equal(new CarPaintColor(0f, 0f, 0.5f), gray);
        Assert.Equal(new Color(0.5f, 0.5f, 0.5f), gray.ToColor());
    }

    [Fact]
    public void LerpTakesTheShortWayRoundTheHueAndTheHueOfAColourOverBlack()
    {
        // 0.9 and 0.1 are only 0.2 apart across the wrap, so the midpoint is red (0 or 1); Repeat
        // folds either into 0.
        var red = CarPaintColor.Lerp(new CarPaintColor(0.9f, 1f, 1f), new CarPaintColor(0.1f, 1f, 1f), 0.5f);
        Assert.Equal(0f, Mathf.Repeat(red.h, 1f), 4);

        // Black carries no usable hue, so the other colour's hue and saturation are taken while
        // brightness still blends: 0 to 1 at 0.5 gives 0.5.
        var fromBlack = CarPaintColor.Lerp(new CarPaintColor(0f, 0f, 0f), new CarPaintColor(0.6f, 0.8f, 1f), 0.5f);
        Assert.Equal(new CarPaintColor(0.6f, 0.8f, 0.5f), fromBlack);
    }

    [Fact]
    public void ModifierShiftsHueAndKeepsTheHueOfABlackColour()
    {
        var shift = Keep;
        shift.hueShift = 0.5f;
        // A hueShift of 0.5 is half a turn, red to cyan, and alpha passes through.
        var cyan = shift.ModifyColorRGB(new Color(1f, 0f, 0f, 0.5f));
        Assert.Equal(new Color(0f, 1f, 1f, 0.5f), cyan);

        var black = Keep.ModifyColor(new CarPaintColor(0.3f, 0.6f, 0f));
        Assert.Equal(new CarPaintColor(0.3f, 0.6f, 0f, 1f), black);

        var darker = Keep;
        // Lowering red in addMinusColor from 0.5 to 0.25 drops the red channel from 1 to 0.5.
        darker.addMinusColor = new Color(0.25f, 0.5f, 0.5f);
        Assert.Equal(new Color(0.5f, 0f, 0f, 1f), darker.ModifyColorRGB(new Color(1f, 0f, 0f)));
    }
}
