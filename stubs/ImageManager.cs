// Stand-in for the BelveNex utility library's ImageManager (host side): turns a bitmap upright by its EXIF orientation.
using System;
using System.Drawing;

namespace BelveNex.Utilities.v11
{
    public static class ImageManager
    {
        private const int OrientationTag = 0x0112;

        public static void OrientImage(this Image image)
        {
            if (image == null || Array.IndexOf(image.PropertyIdList, OrientationTag) < 0)
                return;
            RotateFlipType turn;
            switch (BitConverter.ToUInt16(image.GetPropertyItem(OrientationTag).Value, 0))
            {
                case 2: turn = RotateFlipType.RotateNoneFlipX; break;
                case 3: turn = RotateFlipType.Rotate180FlipNone; break;
                case 4: turn = RotateFlipType.Rotate180FlipX; break;
                case 5: turn = RotateFlipType.Rotate90FlipX; break;
                case 6: turn = RotateFlipType.Rotate90FlipNone; break;
                case 7: turn = RotateFlipType.Rotate270FlipX; break;
                case 8: turn = RotateFlipType.Rotate270FlipNone; break;
                default: return;
            }
            image.RotateFlip(turn);
            image.RemovePropertyItem(OrientationTag);
        }
    }
}
