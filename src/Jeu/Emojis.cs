using UnityEngine;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// Les émojis des réunions en ligne (touches 1 à 0 et palette) et la pièce de la boutique.
    /// Les huit premiers sont à tous ; les quatre derniers viennent du pack « fête » de la
    /// boutique. Les dessins se chargent depuis les ressources ; sans eux, un carré blanc.
    /// </summary>
    public static class Emojis
    {
        public const string ArticleFete = "emojis-fete";
        const int Libres = 8;

        public static readonly string[] Noms =
        {
            "rire", "bravo", "cœur", "surprise", "colère", "larmes", "pouce", "feu",
            "étoile", "trophée", "clin d'œil", "dodo",
        };

        static Sprite[] _sprites;
        static Sprite _piece;

        public static Sprite Sprite(int i)
        {
            if (_sprites == null) _sprites = new Sprite[Noms.Length];
            i = Mathf.Clamp(i, 0, Noms.Length - 1);
            if (_sprites[i] == null) _sprites[i] = Charger("Emojis/" + Noms[i]);
            return _sprites[i];
        }

        public static bool Disponible(int i) => i >= 0 && i < Noms.Length && (i < Libres || Carriere.Possede(ArticleFete));

        public static Sprite Piece => _piece != null ? _piece : (_piece = Charger("Emojis/pièce"));

        static Sprite Charger(string chemin)
        {
            var dessin = Resources.Load<Sprite>(chemin);
            if (dessin != null) return dessin;
            const int n = 8;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { hideFlags = HideFlags.DontSave };
            var pixels = new Color32[n * n];
            for (int k = 0; k < pixels.Length; k++) pixels[k] = new Color32(255, 255, 255, 255);
            tex.SetPixels32(pixels);
            tex.Apply(false, false);
            return UnityEngine.Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
