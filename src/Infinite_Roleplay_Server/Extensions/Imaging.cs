using System;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Formatters.Binary;

namespace Infinite_Roleplay_Server.Extensions
{
    class Imaging
    {
        /// <summary>
        /// Scales to the largest size that fits the box while keeping the aspect ratio, growing or
        /// shrinking. For 200x100 into 100x100 the ratios are 0.5 and 1.0, giving 100x50. A zero
        /// side gives 0x0.
        /// </summary>
        public static SizeF ExpandToBound(SizeF image, SizeF boundingBox)
        {
            // Doubles to hold values we need when comparing widths/heights
            double widthRatio = 0.0;
            double heightRatio = 0.0;
            // If image has no width (i.e. Empty) then the width ratio stays 0
            if (image.Width != 0.0f)
            {
                widthRatio = (double)boundingBox.Width / image.Width;
            }
            // If image has no height (i.e. Empty) then the height ratio stays 0
            if (image.Height != 0.0f)
            {
                heightRatio = (double)boundingBox.Height / image.Height;
            }
            // Determine which side we need to scale in order to fit in the bounding box
            double ratio = Math.Min(widthRatio, heightRatio);
            // Scale both sides
            return new SizeF((int)(image.Width * ratio), (int)(image.Height * ratio));
        }
    }
}
