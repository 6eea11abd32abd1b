// Tient lieu du moteur Unity (stand-in) : l'écran. Une fenêtre de 1920 × 1080 pixels, sans encoche :
// sa zone sûre est l'écran entier. Rien n'y est dessiné : une capture est une image noire de sa taille.
namespace UnityEngine
{
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
        public static Rect safeArea => new Rect(0f, 0f, width, height);
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var image = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
            var noir = new Color32[Screen.width * Screen.height];
            for (int i = 0; i < noir.Length; i++) noir[i] = new Color32(0, 0, 0, 255);
            image.SetPixels32(noir);
            return image;
        }
    }
}
