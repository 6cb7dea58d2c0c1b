/*
 * Returns a copy of a bitmap with rounded corners. It fills a rounded rectangle on a transparent
 * ARGB canvas, then draws the source with SrcIn, so only source pixels inside that shape are kept.
 */
using Android.Graphics;

namespace vkmusic.helpers
{
    public class BitmapHelper
    {
        public static Bitmap GetRoundedCornerBitmap(Bitmap bitmap, int pixels)
        {
            // A negative radius means half the shorter side, which turns a square into a circle;
            // for example, 200x120 gives 60.
            if (pixels < 0)
            {
                pixels = bitmap.Width;
                if (pixels > bitmap.Height)
                {
                    pixels = bitmap.Height;
                }
                pixels /= 2;
            }

            Bitmap output = Bitmap.CreateBitmap(bitmap.Width, bitmap.Height, Bitmap.Config.Argb8888);
            Canvas canvas = new Canvas(output);

            Paint paint = new Paint();
            Rect rect = new Rect(0, 0, bitmap.Width, bitmap.Height);
            RectF rectF = new RectF(rect);
            float roundPix = pixels;

            paint.AntiAlias = true;
            canvas.DrawARGB(0, 0, 0, 0);
            paint.Color = Color.Argb(255, 66, 66, 66);
            canvas.DrawRoundRect(rectF, roundPix, roundPix, paint);

            paint.SetXfermode(new PorterDuffXfermode(PorterDuff.Mode.SrcIn));
            canvas.DrawBitmap(bitmap, rect, rect, paint);

            return output;
        }
    }
}
