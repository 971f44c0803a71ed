using System;

namespace CarModelSystem {
    // Each wheel holds its axle and its side.
    [Flags]
    public enum CarWheelID {
        /// <summary>
        /// Axle and side are separate bits, so FrontLeft is 1 | 4 = 5, and (id &amp;
        /// CarWheelID.LeftSide) != 0 tests the side.
        /// </summary>
        FrontAxle = 1,
        RearAxle = 2,
        LeftSide = 4,
        RightSide = 8,
        FrontLeft = FrontAxle | LeftSide,
        FrontRight = FrontAxle | RightSide,
        RearLeft = RearAxle | LeftSide,
        RearRight = RearAxle | RightSide,
    }

    public enum CarPaintType {
        Solid,
        Metallic,
        Candy,
        Pearlescent,
        Matte,
        Chrome,
        Satin,
        /// <summary>
        /// Only the glass tints use Normal; the body paints in CarPaintUtility ignore it.
        /// </summary>
        Normal,
    }

    // In the order of x, y, z, w of the lights' MaterialVectorSetupData.
    public enum CarLightGroup {
        Driving,
        Braking,
        Reversing,
        Turning,
    }

    public enum TireStickerIndex {
        Inner,
        Outer,
    }
}
