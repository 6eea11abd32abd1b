using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LanmeRex.Jeu;
using LanmeRex.Simulation;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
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
        readonly string _donnees = Path.Combine(Path.GetTempPath(), "lanmerex-visuels-" + Guid.NewGuid().ToString("N"));
        readonly Transform _racine;
        readonly Material _machefer = Ebauche("Mâchefer"), _herbe = Ebauche("Herbe"), _lice = Ebauche("Lice"),
            _tribune = Ebauche("Tribune"), _formes = Ebauche("Formes");

        public VisuelsTests()
        {
            Lecteur.DossierDonnees = _donnees;
            Lecteur.DeclarerScene("Menu", () => { });
            Lecteur.Demarrer(new[] { "-batchmode" }, typeof(PisteMaillage).Assembly);
            _racine = new GameObject("Généré").transform;
        }

        public void Dispose()
        {
            Lecteur.Quitter();
            if (Directory.Exists(_donnees)) Directory.Delete(_donnees, true);
        }

        static readonly Color Robe = new Color(0.4f, 0.25f, 0.1f);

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
            d.cartes = new[]
            {
                new CarteVegetale { nom = "buisson", vueA = new Rect(0f, 0f, 0.5f, 0.5f), vueB = new Rect(0.5f, 0f, 0.5f, 0.5f), cote = 2f, hauteur = 1.5f },
                new CarteVegetale { nom = "chêne", vueA = new Rect(0f, 0.5f, 0.5f, 0.5f), vueB = new Rect(0.5f, 0.5f, 0.5f, 0.5f), cote = 9f, hauteur = 8f },
            };
            d.sponsors = new[] { new Rect(0f, 0f, 0.25f, 0.125f), new Rect(0.25f, 0f, 0.25f, 0.125f) };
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
            var d = modele.AddComponent<DriverAnime>();
            d.casaque = new Renderer[] { buste.GetComponent<MeshRenderer>() };
            d.casque = new Renderer[] { casque.GetComponent<MeshRenderer>() };
            return modele;
        }

        Transform Trouver(string nom) => _racine.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == nom);

        static Mesh Maillage(Transform t) => t.GetComponent<MeshFilter>().sharedMesh;

        [Fact]
        public void LaCourseDuGrandBoisSeMonteDeNuitAvecSesAttelagesEnTenue()
        {
            var tenue = new Tenue { MotifCasaque = 8, Casaque2 = 12, MotifToque = 1 }.Emballer();
            var seance = new SeanceCourse(new ParametresSeance { Hippodrome = Reunion.Hippodrome, Graine = 5, Partants = 6 },
                new[] { new EngageHumain { Nom = "Joueur", Casaque = 4, Toque = 9, Tenue = tenue } });
            Piste piste = seance.Piste;
            DecorPiste decor = DecorDuGrandBois();
            GameObject driver = DriverEbauche();

            PisteMaillage.Construire(piste, _racine, _machefer, _herbe, _lice, _tribune, decor, Reunion.Hippodrome, null);
            foreach (Coureur c in seance.Course.Coureurs)
                ChevalProvisoire.Fabriquer(_racine, c.Numero + " " + c.Nom, _formes, Robe,
                    CouleursDriver.Couleur(c.Casaque > 0 ? c.Casaque : c.Numero), CouleursDriver.Couleur(c.Toque > 0 ? c.Toque : 1),
                    seance.Course.Attele, null, 0, 0.3f, null, driver, null, c.Tenue);
            AmbianceCourse.Appliquer(true, _racine, decor);

            // La piste et, sur le même site, la petite piste.
            Transform machefer = Trouver("Mâchefer");
            Assert.Equal((piste.Table.Length + 1) * 2, Maillage(machefer).vertexCount);
            Assert.Same(_machefer, machefer.GetComponent<MeshRenderer>().sharedMaterial);
            foreach (string nom in new[] { "Lice intérieure", "Lice extérieure", "Pylônes et lampadaires", "Site",
                "Mâchefer de la " + Reunion.PetitePiste, "Lice intérieure de la " + Reunion.PetitePiste })
            {
                Transform t = Trouver(nom);
                Assert.True(t != null, nom);
                if (nom != "Site")
                {
                    Assert.True(Maillage(t).vertexCount > 0, nom);
                    Assert.NotNull(t.GetComponent<MeshRenderer>().sharedMaterial);
                }
            }
            // L'arrivée.
            foreach (string nom in new[] { "Panneaux", "Poteaux de distance", "Structures", "Vitres", "Écran géant", "Massif fleuri", "Haie basse" })
            {
                Transform t = Trouver("Arrivée").Find(nom);
                Assert.True(t != null && Maillage(t).vertexCount > 0, nom);
            }
            // Les attelages : chevaux de formes à leur robe, sulkys, drivers dans leurs couleurs, le joueur dans sa tenue.
            foreach (Coureur c in seance.Course.Coureurs)
            {
                Transform attelage = _racine.Find(c.Numero + " " + c.Nom);
                var bloc = new MaterialPropertyBlock();
                attelage.Find("Corps/Tronc").GetComponent<MeshRenderer>().GetPropertyBlock(bloc);
                Assert.Equal(Robe, bloc.GetColor("_BaseColor"));
                Assert.NotNull(attelage.Find("Attelage/Roue/Jante").GetComponent<MeshFilter>().sharedMesh);
                Renderer casaque = attelage.Find("Attelage/Driver").GetComponent<DriverAnime>().casaque[0];
                casaque.GetPropertyBlock(bloc, 0);
                Texture motif = bloc.GetTexture("_BaseMap");
                if (c.PiloteParLeJoueur) Assert.Equal("casaque damier", motif.name);
                else
                {
                    Assert.Null(motif);
                    casaque.GetPropertyBlock(bloc);
                    Assert.Equal(CouleursDriver.Couleur(c.Numero), bloc.GetColor("_BaseColor"));
                }
            }
            // La nuit : brouillard, tribune allumée, lueurs sur les projecteurs.
            Assert.True(RenderSettings.fog);
            Assert.Same(decor.verreNuit, Trouver("Vitres").GetComponent<MeshRenderer>().sharedMaterial);
            Assert.Same(decor.lueur, Trouver("Lueurs des projecteurs").GetComponent<ParticleSystemRenderer>().sharedMaterial);
        }

        /// <summary>Le mâchefer suit la piste, du bord intérieur au bord extérieur, et regarde vers le ciel dans les deux sens de course.</summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LeMachefersuitLaPisteFaceAuCiel(bool cordeAGauche)
        {
            Piste p = Piste.DepuisOvale(450, 110, cordeAGauche, 16, 2, new[,] { { 0d, 0d }, { 0.5, 4.5 }, { 1d, 0d } });
            PisteMaillage.Construire(p, _racine, _machefer, _herbe, _lice, _tribune);

            Mesh m = Maillage(Trouver("Mâchefer"));
            Vector3[] v = m.vertices;
            double ext = PisteMaillage.BordExterieur(p);
            int n = p.Table.Length;
            for (int i = 0; i <= n; i += 7)
            {
                double s = i == n ? p.C : i * 2.0;
                Assert.True(Vector3.Distance(PisteMaillage.MondeMetres(p, s, PisteMaillage.BordInterieur, 0.02), v[2 * i]) < 1e-3f);
                Assert.True(Vector3.Distance(PisteMaillage.MondeMetres(p, s, ext, 0.02), v[2 * i + 1]) < 1e-3f);
            }
            Assert.All(m.normals, normale => Assert.True(normale.y > 0.9f));
        }

        /// <summary>Une tenue à motif peint sa casaque des deux couleurs ; sans motif, la casaque est teinte, sans texture.</summary>
        [Fact]
        public void LaTenuePeintLaCasaqueDeSonMotif()
        {
            Color rouge = CouleursDriver.Couleur(4), seconde = CouleursDriver.Couleur(12);
            DriverAnime unie = DriverEbauche().GetComponent<DriverAnime>();
            unie.Initialiser(rouge, Color.white, 0f, 0);
            DriverAnime motif = DriverEbauche().GetComponent<DriverAnime>();
            motif.Initialiser(rouge, Color.white, 0f, new Tenue { MotifCasaque = 8, Casaque2 = 12 }.Emballer());

            var bloc = new MaterialPropertyBlock();
            unie.casaque[0].GetPropertyBlock(bloc);
            Assert.Equal(rouge, bloc.GetColor("_BaseColor"));
            unie.casaque[0].GetPropertyBlock(bloc, 0);
            Assert.True(bloc.isEmpty);

            motif.casaque[0].GetPropertyBlock(bloc);
            Assert.True(bloc.isEmpty);
            motif.casaque[0].GetPropertyBlock(bloc, 0);
            Assert.Equal(Color.white, bloc.GetColor("_BaseColor"));
            var texture = (Texture2D)bloc.GetTexture("_BaseMap");
            Assert.Equal("casaque damier", texture.name);
            Assert.Equal(new HashSet<Color32> { rouge, seconde }, Couleurs(texture));
        }

        /// <summary>La nuit allume la tribune et les lueurs et garde ses couleurs saturées ; le jour rend le verre, éteint et désature.</summary>
        [Fact]
        public void LaNuitAllumeLaTribuneEtLeJourLEteint()
        {
            DecorPiste decor = DecorDuGrandBois();
            PisteMaillage.Construire(Hippodrome.Par(Reunion.Hippodrome).Construire(),
                _racine, _machefer, _herbe, _lice, _tribune, decor, Reunion.Hippodrome, null);
            var vitre = GameObject.CreatePrimitive(PrimitiveType.Cube);
            vitre.transform.SetParent(_racine, false);
            var rendu = vitre.GetComponent<MeshRenderer>();
            rendu.sharedMaterials = new[] { _tribune, decor.verre };

            AmbianceCourse.Appliquer(true, _racine, decor);
            Assert.True(AmbianceCourse.Nuit);
            Assert.Equal(AmbientMode.Trilight, RenderSettings.ambientMode);
            Assert.Equal(new[] { _tribune, decor.verreNuit }, rendu.sharedMaterials);
            Assert.NotNull(Trouver("Lueurs des projecteurs"));
            Assert.False(Saturation().overrideState);

            AmbianceCourse.RemettreLeJour(_racine, decor);
            Lecteur.Trames(1);
            Assert.False(AmbianceCourse.Nuit);
            Assert.Equal(new[] { _tribune, decor.verre }, rendu.sharedMaterials);
            Assert.Null(Trouver("Lueurs des projecteurs"));

            AmbianceCourse.Appliquer(false, _racine, decor);
            Assert.Equal(new[] { _tribune, decor.verre }, rendu.sharedMaterials);
            Assert.True(Saturation().overrideState);
            Assert.Equal(-6f, Saturation().value);
        }

        /// <summary>Les couleurs de la texture, lues dans son PNG (RGBA, rangées sans filtre).</summary>
        static HashSet<Color32> Couleurs(Texture2D texture)
        {
            byte[] png = texture.EncodeToPNG();
            var idat = new MemoryStream();
            for (int i = 8; i < png.Length; i += 12 + Longueur(png, i))
                if (System.Text.Encoding.ASCII.GetString(png, i + 4, 4) == "IDAT") idat.Write(png, i + 8, Longueur(png, i));
            idat.Position = 0;
            var brut = new MemoryStream();
            using (var z = new System.IO.Compression.ZLibStream(idat, System.IO.Compression.CompressionMode.Decompress)) z.CopyTo(brut);
            byte[] b = brut.ToArray();
            var couleurs = new HashSet<Color32>();
            for (int y = 0; y < texture.height; y++)
                for (int x = 0, k = y * (1 + texture.width * 4) + 1; x < texture.width; x++, k += 4)
                    couleurs.Add(new Color32(b[k], b[k + 1], b[k + 2], b[k + 3]));
            return couleurs;
        }

        static int Longueur(byte[] png, int i) => png[i] << 24 | png[i + 1] << 16 | png[i + 2] << 8 | png[i + 3];

        static ClampedFloatParameter Saturation()
        {
            Volume v = UnityEngine.Object.FindObjectsByType<Volume>(FindObjectsSortMode.None).First(x => x.name == "Luminosité");
            Assert.True(v.sharedProfile.TryGet(out ColorAdjustments reglages));
            return reglages.saturation;
        }
    }
}
