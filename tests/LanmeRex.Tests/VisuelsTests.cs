/*
 * Checks that the race scenery builds correctly in a headless player: the track meshes, the
 * finish-line pieces, and each runner's horse, sulky and driver. Each test instance points the
 * player at its own temporary data folder and starts it in batchmode. It then hangs every
 * generated object under one root transform. Dispose quits the player and deletes the folder.
 * Missing assets are replaced by blank URP Lit materials and primitive shapes, so the assertions
 * check hierarchy names, vertex counts, materials and property-block colours rather than
 * appearance.
 */
using System;
using System.IO;
using System.Linq;
using LanmeRex.Jeu;
using LanmeRex.Simulation;
using UnityEngine;
using Xunit;

namespace LanmeRex.Tests
{
    /// <summary>
    /// Le décor de course tel que le jeu le monte (CourseJeu.Monter) : piste, arrivée, attelages et
    /// nuit, dans le lecteur. Les œuvres absentes (matériaux, décor relevé du site, modèle du
    /// driver) sont des ébauches vierges.
    /// </summary>
    [Collection("Lecteur")]
    public sealed class VisuelsTests : IDisposable
    {
        /// <summary>
        /// The Guid in "N" form gives each instance a separate folder, which Dispose deletes
        /// recursively.
        /// </summary>
        readonly string _donnees = Path.Combine(Path.GetTempPath(), "lanmerex-visuels-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Root for every built object; Trouver and the attelage lookups search only beneath it.
        /// </summary>
        readonly Transform _racine;
        readonly Material _machefer = Ebauche("Mâchefer"), _herbe = Ebauche("Herbe"), _lice = Ebauche("Lice"),
            _tribune = Ebauche("Tribune"), _formes = Ebauche("Formes");

        public VisuelsTests()
        {
            // Assigned before Demarrer is called, so the started player uses this instance's
            // folder.
            Lecteur.DossierDonnees = _donnees;
            Lecteur.DeclarerScene("Menu", () => { });
            Lecteur.Demarrer(new[] { "-batchmode" }, typeof(PisteMaillage).Assembly);
            _racine = new GameObject("Généré").transform;
        }

        public void Dispose()
        {
            // The player is shut down before its data folder is removed.
            Lecteur.Quitter();
            if (Directory.Exists(_donnees)) Directory.Delete(_donnees, true);
        }

        /// <summary>
        /// Fixed coat colour passed to every horse; the first test compares each trunk's _BaseColor
        /// against it.
        /// </summary>
        static readonly Color Robe = new Color(0.4f, 0.25f, 0.1f);

        /// <summary>
        /// Every placeholder shares the URP Lit shader and differs only by name.
        /// </summary>
        static Material Ebauche(string nom) => new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = nom };

        /// <summary>Le décor du Grand-Bois : son site relevé (vierge), ses matériaux et sa planche de panneaux.</summary>
        DecorPiste DecorDuGrandBois()
        {
            var d = ScriptableObject.CreateInstance<DecorPiste>();
            d.hippodrome = Reunion.Hippodrome;
            var site = new GameObject("Site relevé");
            site.transform.SetParent(_racine, false);
            d.site = site;
            d.acier = Ebauche("Acier");
            d.arbres = Ebauche("Arbres");
            d.panneaux = Ebauche("Panneaux");
            d.ecran = Ebauche("Écran");
            d.fleurs = Ebauche("Fleurs");
            d.cible = Ebauche("Cible");
            d.verre = Ebauche("Verre");
            d.verreNuit = Ebauche("Verre de nuit");
            d.spots = Ebauche("Spots");
            d.spotsNuit = Ebauche("Spots de nuit");
            d.lueur = Ebauche("Lueur");
            // Each card's two views are side-by-side halves of one atlas row: the buisson uses the
            // bottom half and the chêne uses the top half.
            d.cartes = new[]
            {
                new CarteVegetale { nom = "buisson", vueA = new Rect(0f, 0f, 0.5f, 0.5f), vueB = new Rect(0.5f, 0f, 0.5f, 0.5f), cote = 2f, hauteur = 1.5f },
                new CarteVegetale { nom = "chêne", vueA = new Rect(0f, 0.5f, 0.5f, 0.5f), vueB = new Rect(0.5f, 0.5f, 0.5f, 0.5f), cote = 9f, hauteur = 8f },
            };
            d.sponsors = new[] { new Rect(0f, 0f, 0.25f, 0.125f), new Rect(0.25f, 0f, 0.25f, 0.125f) };
            // Five rects tile the top strip: for i from 0 to 4, x runs 0, 0.2, … 0.8 with width
            // 0.2, and y 0.875 plus height 0.125 reaches 1.
            d.distances = Enumerable.Range(0, 5).Select(i => new Rect(i * 0.2f, 0.875f, 0.2f, 0.125f)).ToArray();
            d.rectEcran = new Rect(0f, 0.25f, 0.5f, 0.25f);
            d.rectJuges = new Rect(0.5f, 0.25f, 0.5f, 0.125f);
            return d;
        }

        /// <summary>Le modèle du driver, absent : une ébauche de formes, la casaque sur une capsule, la toque sur une sphère.</summary>
        GameObject DriverEbauche()
        {
            var modele = new GameObject("Driver (ébauche)");
            modele.transform.SetParent(_racine, false);
            var buste = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            buste.transform.SetParent(modele.transform, false);
            var casque = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            casque.transform.SetParent(modele.transform, false);
            // The capsule renderer becomes casaque[0], which the first test reads to check the
            // driver's colours; the sphere becomes the casque.
            var d = modele.AddComponent<DriverAnime>();
            d.casaque = new Renderer[] { buste.GetComponent<MeshRenderer>() };
            d.casque = new Renderer[] { casque.GetComponent<MeshRenderer>() };
            return modele;
        }

        /// <summary>
        /// Depth-first search that includes inactive objects; returns the first matching name, or
        /// null if none matches.
        /// </summary>
        Transform Trouver(string nom) => _racine.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == nom);

        static Mesh Maillage(Transform t) => t.GetComponent<MeshFilter>().sharedMesh;

        [Fact]
        public void LaCourseDuGrandBoisSeMonteAvecSesAttelagesEnTenue()
        {
            // The packed outfit goes only to the human entrant; the other runners' Tenue comes
            // from the session.
            var tenue = new Tenue { MotifCasaque = 8, Casaque2 = 12, MotifToque = 1 }.Emballer();
            var seance = new SeanceCourse(new ParametresSeance { Hippodrome = Reunion.Hippodrome, Graine = 5, Partants = 6 },
                new[] { new EngageHumain { Nom = "Joueur", Casaque = 4, Toque = 9, Tenue = tenue } });
            Piste piste = seance.Piste;
            DecorPiste decor = DecorDuGrandBois();
            GameObject driver = DriverEbauche();

            PisteMaillage.Construire(piste, _racine, _machefer, _herbe, _lice, _tribune, decor, Reunion.Hippodrome, null);
            // A zero Casaque falls back to the runner's number, and a zero Toque falls back to 1.
            // For example, runner 3 with Casaque 0 is given Couleur(3).
            foreach (Coureur c in seance.Course.Coureurs)
                ChevalProvisoire.Fabriquer(_racine, c.Numero + " " + c.Nom, _formes, Robe,
                    CouleursDriver.Couleur(c.Casaque > 0 ? c.Casaque : c.Numero), CouleursDriver.Couleur(c.Toque > 0 ? c.Toque : 1),
                    seance.Course.Attele, null, 0, 0.3f, null, driver, null, c.Tenue);

            // La piste et, sur le même site, la petite piste.
            Transform machefer = Trouver("Mâchefer");
            // The track surface has two vertices per table entry plus one closing cross-section,
            // so a 100-entry table yields 202 vertices.
            Assert.Equal((piste.Table.Length + 1) * 2, Maillage(machefer).vertexCount);
            Assert.Same(_machefer, machefer.GetComponent<MeshRenderer>().sharedMaterial);
            foreach (string nom in new[] { "Lice intérieure", "Lice extérieure", "Pylônes et lampadaires", "Site",
                "Mâchefer de la " + Reunion.PetitePiste, "Lice intérieure de la " + Reunion.PetitePiste })
            {
                Transform t = Trouver(nom);
                Assert.True(t != null, nom);
                // "Site" is only required to exist; the other names must also carry a non-empty
                // mesh and a material.
                if (nom != "Site")
                {
                    Assert.True(Maillage(t).vertexCount > 0, nom);
                    Assert.NotNull(t.GetComponent<MeshRenderer>().sharedMaterial);
                }
            }
            // L'arrivée.
            foreach (string nom in new[] { "Panneaux", "Poteaux de distance", "Structures", "Vitres", "Écran géant", "Massif fleuri", "Haie basse" })
            {
                // Find searches only direct children of "Arrivée".
                Transform t = Trouver("Arrivée").Find(nom);
                Assert.True(t != null && Maillage(t).vertexCount > 0, nom);
            }
            // Les attelages : chevaux de formes à leur robe, sulkys, drivers dans leurs couleurs, le joueur dans sa tenue.
            foreach (Coureur c in seance.Course.Coureurs)
            {
                // Direct child of the root, named exactly as in the construction loop above.
                Transform attelage = _racine.Find(c.Numero + " " + c.Nom);
                var bloc = new MaterialPropertyBlock();
                attelage.Find("Corps/Tronc").GetComponent<MeshRenderer>().GetPropertyBlock(bloc);
                Assert.Equal(Robe, bloc.GetColor("_BaseColor"));
                Assert.NotNull(attelage.Find("Attelage/Roue/Jante").GetComponent<MeshFilter>().sharedMesh);
                Renderer casaque = attelage.Find("Attelage/Driver").GetComponent<DriverAnime>().casaque[0];
                // Reads the block for material index 0. The player's outfit sets white there,
                // while AI runners leave it empty and carry their number colour in the
                // renderer-wide block instead.
                casaque.GetPropertyBlock(bloc, 0);
                if (c.PiloteParLeJoueur) Assert.Equal(Color.white, bloc.GetColor("_BaseColor"));
                else
                {
                    Assert.True(bloc.isEmpty);
                    casaque.GetPropertyBlock(bloc);
                    Assert.Equal(CouleursDriver.Couleur(c.Numero), bloc.GetColor("_BaseColor"));
                }
            }
        }

        /// <summary>Le mâchefer suit la piste, du bord intérieur au bord extérieur, et regarde vers le ciel dans les deux sens de course.</summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LeMacheferSuitLaPisteFaceAuCiel(bool cordeAGauche)
        {
            // The same oval is built with the rail on each side, so the surface is checked in both
            // running directions.
            Piste p = Piste.DepuisOvale(450, 110, cordeAGauche, 16, 2, new[,] { { 0d, 0d }, { 0.5, 4.5 }, { 1d, 0d } });
            PisteMaillage.Construire(p, _racine, _machefer, _herbe, _lice, _tribune);

            Mesh m = Maillage(Trouver("Mâchefer"));
            Vector3[] v = m.vertices;
            double ext = PisteMaillage.BordExterieur(p);
            int n = p.Table.Length;
            // Checks every seventh cross-section. The closing section i == n is included only when
            // n is a multiple of 7.
            for (int i = 0; i <= n; i += 7)
            {
                // Cross-section i lies at 2i metres, so i = 7 gives s = 14. The last section is
                // pinned to the full length p.C rather than 2n.
                double s = i == n ? p.C : i * 2.0;
                // Even vertices lie on the inner edge and odd vertices on the outer edge, each
                // 0.02 above the track, within 1 mm.
                Assert.True(Vector3.Distance(PisteMaillage.MondeMetres(p, s, PisteMaillage.BordInterieur, 0.02), v[2 * i]) < 1e-3f);
                Assert.True(Vector3.Distance(PisteMaillage.MondeMetres(p, s, ext, 0.02), v[2 * i + 1]) < 1e-3f);
            }
            // Normals must point upward whichever side the rail is on, which shows the triangle
            // winding was not flipped with the running direction.
            Assert.All(m.normals, normale => Assert.True(normale.y > 0.9f));
        }
    }
}
