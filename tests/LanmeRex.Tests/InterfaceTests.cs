/*
 * Drives the game's UI pieces through the in-process player. Each test starts the game with
 * JeuDemarre, builds a canvas and widgets by hand or loads a scene, advances frames with
 * Lecteur.Trames, and reads the screen back through the "ecran" console command. JeuDemarre points
 * the data folder at a new temporary directory, declares the Menu and Course scenes, and starts
 * the player. On dispose it quits the player and deletes that folder, so every test needs its own
 * JeuDemarre and the Lecteur collection keeps them sequential.
 */
using System;
using System.IO;
using LanmeRex.Jeu;
using LanmeRex.Lanceur;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace LanmeRex.Tests
{
    /// <summary>Les tests qui mènent le lecteur du stand-in : son état est global, ils passent l'un après l'autre.</summary>
    [CollectionDefinition("Lecteur", DisableParallelization = true)]
    public class CollectionLecteur { }

    /// <summary>Le jeu démarré dans ce processus, avec les scènes du programme et ses données dans un dossier temporaire.</summary>
    sealed class JeuDemarre : IDisposable
    {
        /// <summary>
        /// A GUID in the folder name gives each started game its own data directory, so files saved
        /// by one test never reach the next.
        /// </summary>
        readonly string _donnees = Path.Combine(Path.GetTempPath(), "lanmerex-" + Guid.NewGuid().ToString("N"));

        public JeuDemarre()
        {
            // The data folder and both scenes are set up first; Demarrer then gets an empty
            // argument list and the assembly that holds ChampTexte.
            Lecteur.DossierDonnees = _donnees;
            Lecteur.DeclarerScene("Menu", Scenes.Menu);
            Lecteur.DeclarerScene("Course", Scenes.Course);
            Lecteur.Demarrer(new string[0], typeof(ChampTexte).Assembly);
        }

        /// <summary>Ce que la commande écrit sur la console.</summary>
        public static string Console(string ligne)
        {
            // Console output is captured by swapping Console.Out for a StringWriter, and the
            // finally restores the previous writer even if the command throws.
            TextWriter avant = System.Console.Out;
            var sortie = new StringWriter();
            System.Console.SetOut(sortie);
            try { Lecteur.Commander(ligne); }
            finally { System.Console.SetOut(avant); }
            return sortie.ToString();
        }

        /// <summary>Une toile plein écran, mise à l'échelle comme celles du jeu.</summary>
        public static RectTransform Toile()
        {
            var go = new GameObject("Toile", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            var echelle = go.GetComponent<CanvasScaler>();
            // Scaling with screen size, then Ecran.Adapter in portrait, gives the hand-built
            // canvas the same reference layout as the game's canvases, which the safe-area and
            // fitting tests rely on.
            echelle.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            Ecran.Adapter(echelle, Ecran.Portrait);
            return (RectTransform)go.transform;
        }

        public void Dispose()
        {
            Lecteur.Quitter();
            // The folder is deleted only if it exists, because a test may finish without writing
            // any data.
            if (Directory.Exists(_donnees)) Directory.Delete(_donnees, true);
        }
    }

    /// <summary>
    /// Shares the Lecteur collection, so these tests never run in parallel with MenuTests, which
    /// also drives the global player.
    /// </summary>
    [Collection("Lecteur")]
    public class InterfaceTests
    {
        [Fact]
        public void AllerALaCourseMontreSonVoilePendantQueLaCourseSeCharge()
        {
            using var jeu = new JeuDemarre();
            // The overlay text shows right after Partir. Two frames later it is still up while
            // Course is already the active scene. Two more frames and it is gone.
            AllerALaCourse.Partir("Course");
            Assert.Contains("EN PISTE…", JeuDemarre.Console("ecran"));
            Lecteur.Trames(2);
            Assert.Equal("Course", SceneManager.GetActiveScene().name);
            Assert.Contains("EN PISTE…", JeuDemarre.Console("ecran"));
            Lecteur.Trames(2);
            Assert.DoesNotContain("EN PISTE…", JeuDemarre.Console("ecran"));
        }

        /// <summary>Un champ comme le menu en pose : un encadré qui porte le ChampTexte, une ligne de texte dedans.</summary>
        static ChampTexte Champ(RectTransform parent, string nom)
        {
            var fond = new GameObject(nom, typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            fond.transform.SetParent(parent, false);
            var texte = new GameObject("Texte", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            texte.transform.SetParent(fond.transform, false);
            // ChampTexte sits on the framed Image, which is its background, and writes into the
            // child Text; both references are wired by hand.
            var champ = fond.gameObject.AddComponent<ChampTexte>();
            champ.texte = texte;
            champ.fond = fond;
            return champ;
        }

        [Fact]
        public void UnChampPrendLaSaisieJusquaSaLongueurEnCapitalesEtLaRendSurEntree()
        {
            using var jeu = new JeuDemarre();
            ChampTexte champ = Champ(JeuDemarre.Toile(), "Champ code");
            champ.LongueurMax = 5;
            champ.Majuscules = true;
            champ.Indication = "Code de la partie";
            string valide = null;
            champ.AValidation = v => valide = v;
            Assert.Contains("Code de la partie", JeuDemarre.Console("ecran"));

            // Activating the field sets the global Saisie flag. Typed text is upper-cased and cut
            // to LongueurMax, so the six characters "ab7déf" keep only "AB7DÉ".
            champ.Activer();
            Assert.True(ChampTexte.Saisie);
            JeuDemarre.Console("saisir ab7déf");
            Assert.Equal("AB7DÉ", champ.Valeur);
            // Key presses are handled across frame boundaries, so one frame runs before Enter and
            // one after. Validation passes the value to AValidation and releases the keyboard, so
            // later typing leaves the value unchanged.
            Lecteur.Trames(1);
            JeuDemarre.Console("touche enter");
            Lecteur.Trames(1);
            Assert.Equal("AB7DÉ", valide);
            Assert.False(ChampTexte.Saisie);
            JeuDemarre.Console("saisir x");
            Assert.Equal("AB7DÉ", champ.Valeur);
        }

        [Fact]
        public void LeClavierVaAuChampTouchéEtLeQuitteQuandLeChampSeCache()
        {
            using var jeu = new JeuDemarre();
            RectTransform toile = JeuDemarre.Toile();
            ChampTexte pseudo = Champ(toile, "Champ pseudo"), adresse = Champ(toile, "Champ adresse");
            pseudo.Activer();
            // Clicking another field by its object name moves input to that field, so "Bob" lands
            // only in adresse and pseudo stays empty.
            JeuDemarre.Console("clic Champ adresse");
            JeuDemarre.Console("saisir Bob");
            Assert.Equal("", pseudo.Valeur);
            Assert.Equal("Bob", adresse.Valeur);
            Lecteur.Trames(1);
            JeuDemarre.Console("touche backspace");
            Lecteur.Trames(1);
            Assert.Equal("Bo", adresse.Valeur);
            // Hiding the active field is enough to end input, with no explicit deactivation.
            adresse.gameObject.SetActive(false);
            Assert.False(ChampTexte.Saisie);
        }

        [Fact]
        public void LaZoneSureEpouseLEcranPuisEviteEncocheEtBarreDUnIPhone()
        {
            using var jeu = new JeuDemarre();
            RectTransform toile = JeuDemarre.Toile();
            Rect ecran = toile.rect;
            // With no imposed safe area, the zone covers the whole canvas to two decimals.
            Rect zone = ZoneSure.Poser(toile).rect;
            Assert.Equal(ecran.width, zone.width, 2);
            Assert.Equal(ecran.height, zone.height, 2);

            // Once the phone safe area is imposed, the zone is inset on the left, the right and
            // the bottom in proportion to the canvas size, while its top stays at the canvas yMax.
            ZoneSure.ImposerCelleDunIPhone(false);
            RectTransform zoneIPhone = ZoneSure.Poser(toile);
            Bounds b = RectTransformUtility.CalculateRelativeRectTransformBounds(toile, zoneIPhone);
            Assert.Equal(ecran.xMin + ecran.width * 141f / 2532f, b.min.x, 2);
            Assert.Equal(ecran.xMax - ecran.width * 141f / 2532f, b.max.x, 2);
            Assert.Equal(ecran.yMin + ecran.height * 63f / 1170f, b.min.y, 2);
            Assert.Equal(ecran.yMax, b.max.y, 2);
        }

        [Fact]
        public void UnEcranSeReduitParSonCoteLePlusEtroitEtNeGrossitQueSIlLePeut()
        {
            using var jeu = new JeuDemarre();
            RectTransform toile = JeuDemarre.Toile();
            // A full-stretch page with a top pivot holds a 2400×200 block whose top sits 300 below
            // the page top, so the block's bottom reaches -500.
            var page = new GameObject("Écran", typeof(RectTransform)).GetComponent<RectTransform>();
            page.SetParent(toile, false);
            page.anchorMin = Vector2.zero;
            page.anchorMax = Vector2.one;
            page.offsetMin = page.offsetMax = Vector2.zero;
            page.pivot = new Vector2(0.5f, 1f);
            var bloc = new GameObject("Bloc", typeof(RectTransform)).GetComponent<RectTransform>();
            bloc.SetParent(page, false);
            bloc.anchorMin = bloc.anchorMax = bloc.pivot = new Vector2(0.5f, 1f);
            bloc.anchoredPosition = new Vector2(0f, -300f);
            bloc.sizeDelta = new Vector2(2400f, 200f);
            // AjusterEcran measures after one frame. Its width ratio is canvas width / 2400, and
            // in this layout the page scale follows that ratio.
            var ajuste = page.gameObject.AddComponent<AjusterEcran>();
            Lecteur.Trames(1);
            Assert.Equal(toile.rect.width / 2400f, ajuste.ParLaLargeur, 3);
            // Sous le pivot du haut, le bas du bloc (à -500) reste dans la fenêtre.
            Assert.Equal(Mathf.Min((toile.rect.height - ajuste.Entete) / 200f, toile.rect.height / 500f), ajuste.ParLaHauteur, 3);
            Assert.Equal(ajuste.ParLaLargeur, page.localScale.x, 3);

            // Remis en place avant chaque mesure : un bloc ramené à 600 de large tient sans grossir.
            ajuste.AvantMesure = () => bloc.sizeDelta = new Vector2(600f, 200f);
            // With the block brought back to 600 wide, the scale stays at 1 while PeutGrossir is
            // false. Once it is true, the scale grows to the smaller of canvas width / 600 and the
            // height ratio.
            ajuste.Recalculer();
            Assert.Equal(1f, page.localScale.x, 3);
            ajuste.PeutGrossir = true;
            ajuste.Recalculer();
            Assert.Equal(Mathf.Min(toile.rect.width / 600f, ajuste.ParLaHauteur), page.localScale.x, 3);
        }
    }
}
