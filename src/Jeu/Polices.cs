using UnityEngine;
using UnityEngine.UI;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// Les polices de l'interface : Barlow pour le texte, Barlow Condensed pour les titres
    /// et les chiffres forts. On charge des instances séparées des versions du projet, et
    /// on dessine d'avance les caractères utiles afin de ne pas le faire au fil du jeu.
    /// Si les fichiers manquent, on retombe sur la police Unity intégrée, qui existe toujours.
    /// </summary>
    public static class Polices
    {
        private static Font _texte, _gras, _titre;
        private static bool _chargees;

        /// <summary>false si le chargement a échoué : on évitera alors un mélange de styles
        /// synthétisés, mal supporté par la police du moteur.</summary>
        private static bool _libres;

        /// Les caractères de nos textes : de quoi les dessiner d'avance, une fois pour toutes.
        private const string Caracteres =
            "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 .,;:!?'\"«»()[]/\\+-–—%°·…’‹›&@#*=_<>|ÀÂÄÇÉÈÊËÎÏÔÖÙÛÜŸŒÆàâäçéèêëîïôöùûüÿœæ€ ";

        public static Font Texte { get { Charger(); return _texte; } }
        public static Font Gras { get { Charger(); return _gras; } }
        public static Font Titre { get { Charger(); return _titre; } }

        private static void Charger()
        {
            // The null check re-runs the load if a scene unload or resource release has cleared
            // the cached fonts, even after a first attempt.
            if (_chargees && _texte != null) return;
            _chargees = true;
            // Chargées depuis Resources/Polices/ : des instances séparées des fichiers du
            // projet, dont on prépare les caractères d'avance (Ranger, plus bas).
            _texte  = Resources.Load<Font>("Polices/Barlow-Medium");
            _gras   = Resources.Load<Font>("Polices/Barlow-SemiBold");
            _titre  = Resources.Load<Font>("Polices/BarlowCondensed-Bold");
            // All three files must load for the custom styles; a single missing file switches
            // every text to synthesized styles on the engine font.
            _libres = _texte != null && _gras != null && _titre != null;
            if (_libres) Ranger();
            if (!_libres)
            {
                // Secours : la police intégrée du moteur (LegacyRuntime), qui ne quitte
                // jamais l'exécutable.
                var intégrée = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                // Only the missing slots take the built-in font, so a partial load still keeps
                // whichever Barlow files were found.
                _texte = _texte ?? intégrée;
                _gras  = _gras  ?? intégrée;
                _titre = _titre ?? intégrée;
            }
        }

        /// <summary>On dessine d'avance les caractères dans les tailles les plus courantes :
        /// remplir ces atlas en cours de jeu coûte souvent plus cher que dessiner les textes
        /// eux-mêmes.</summary>
        private static void Ranger()
        {
            // Each size fills the glyph atlas once at load; sizes not listed here are still
            // rasterized on first use, during play.
            foreach (int taille in new[] { 14, 16, 17, 18, 19, 20, 21, 22, 23, 24, 26, 28, 30, 34, 36 })
            {
                _texte.RequestCharactersInTexture(Caracteres, taille);
                _gras.RequestCharactersInTexture(Caracteres, taille);
            }
            foreach (int taille in new[] { 17, 18, 20, 22, 24, 26, 28, 30, 32, 34, 38, 40, 44, 46, 52, 56, 60, 64, 72, 92, 118, 150 })
                _titre.RequestCharactersInTexture(Caracteres, taille);
        }

        /// <summary>Applique la bonne police à un texte Unity. Style Normal quand on a Barlow.</summary>
        public static void Appliquer(Text t, int taille, FontStyle style)
        {
            Charger();
            bool gras = style == FontStyle.Bold || style == FontStyle.BoldAndItalic;
            // Size decides before weight: any text of 40 or more uses the title face, bold or not,
            // so a bold 40 is condensed, not SemiBold.
            t.font = taille >= 40 ? _titre : (gras ? _gras : _texte);
            // Les graisses sont des fichiers distincts : pas de style synthétisé par-dessus.
            t.fontStyle = _libres ? FontStyle.Normal : style;
        }
    }
}
