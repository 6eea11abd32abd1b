/*
 * Exercises the race simulation and its helper classes directly, without a game engine or network.
 * Courir steps a SeanceCourse until the finish, or until a step cap is reached, and can send
 * commands before each step. It covers the race phases and announcements, false starts, driver
 * modes and disqualification for galloping, and handing a horse over to another player. It also
 * checks odds, the meeting programme and scoring, shoes and going, the horse catalogue, and the
 * packing of the driver's outfit into an int. Fixed seeds make each run repeat exactly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanmeRex.Simulation;
using Xunit;

namespace LanmeRex.Tests
{
    /// <summary>La course simulée par les classes du jeu, sans moteur.</summary>
    public class SimulationTests
    {
        /// <summary>
        /// A single human entrant on horse 0; the id lets a test match the player to the runner.
        /// </summary>
        static EngageHumain Joueur(int id = 1) => new EngageHumain { JoueurId = id, Nom = "Mon Cheval", Driver = "Moi", Cheval = 0 };

        static SeanceCourse Courir(SeanceCourse s, Action<SeanceCourse> chaquePas = null)
        {
            // Stops at Arrivee or after 36000 steps, whichever comes first; the callback runs
            // before each Etape, so commands apply to that step.
            for (int i = 0; i < 600 * 60 && s.Phase != PhaseCourse.Arrivee; i++) { chaquePas?.Invoke(s); s.Etape(); }
            return s;
        }

        [Theory]
        [InlineData(Reunion.Hippodrome, true)]
        [InlineData(Reunion.PetitePiste, false)]
        public void UneCourseVaDeLEchauffementALArrivee(string hippodrome, bool volte)
        {
            // Both tracks are run with the same seed, distance and field; the Volte flag picks
            // which start is checked below.
            var s = new SeanceCourse(new ParametresSeance
            {
                Hippodrome = hippodrome, Graine = 7, Volte = volte, Distance = 2850, Partants = 10,
                Echauffement = true, DureeEchauffement = 10
            }, new[] { Joueur() });
            Assert.Equal(PhaseCourse.Echauffement, s.Phase);
            Assert.Equal(hippodrome, s.Lieu.Nom);
            Courir(s);

            Assert.Equal(PhaseCourse.Arrivee, s.Phase);
            // Places run 1 to 10 with no gap, disqualified runners included.
            Assert.Equal(Enumerable.Range(1, 10), s.Ordre().Select(r => r.Place));
            Coureur premier = s.Ordre()[0];
            // The winner's Fini value must fall in a fixed window, which catches big changes in
            // speed.
            Assert.InRange(premier.Fini, 150, 260);
            // Among runners not disqualified, the finishing order must be the order of their
            // finishing times.
            Assert.True(s.Ordre().Where(r => !r.Disqualifie).Select(r => r.Fini).SequenceEqual(s.Ordre().Where(r => !r.Disqualifie).Select(r => r.Fini).OrderBy(f => f)));
            Assert.Same(s.CoureurDe(1), s.ParJoueur[1]);
            var textes = s.Annonces.Select(a => a.Texte).ToList();
            Assert.Contains(volte ? "La volte" : "Derrière l'autostart", string.Join("\n", textes));
            Assert.Contains("Ils sont partis !", textes);
            Assert.Contains(s.Annonces, a => a.Commentaire && (a.Texte.Contains("l'emporte") || a.Texte.StartsWith("Photo-finish")));
            // The human's own finish is announced with that runner's number.
            Assert.Contains(s.Annonces, a => a.Numero == s.CoureurDe(1).Numero && a.Texte.StartsWith("Au poteau"));
        }

        [Fact]
        public void LaGrandePisteALaMonteeEtLaDescente()
        {
            // With only Graine, Distance and Partants set, the default track is the one that has a
            // climb and a descent; null means no human runners.
            var s = Courir(new SeanceCourse(new ParametresSeance { Graine = 11, Distance = 2850, Partants = 8 }, null));
            var commentaires = string.Join("\n", s.Annonces.Where(a => a.Commentaire).Select(a => a.Texte));
            Assert.Contains("Voici la montée !", commentaires);
            Assert.Contains("Ils abordent la descente", commentaires);

            // La petite piste : même site, virages serrés, plate.
            Piste petite = Hippodrome.Par(Reunion.PetitePiste).Construire();
            Assert.True(petite.C < s.Piste.C);
            // Curvature is sampled at each whole position from 0 to C-1; the small track's
            // sharpest bend must be sharper than the big track's.
            Assert.True(Enumerable.Range(0, (int)petite.C).Max(x => petite.CourbureSur(x)) > Enumerable.Range(0, (int)s.Piste.C).Max(x => s.Piste.CourbureSur(x)));
        }

        [Fact]
        public void TroisFauxDepartsMettentHorsCourse()
        {
            // Volte false means a mobile start; pushing flat out during MiseEnPlace brings false
            // starts.
            var s = new SeanceCourse(new ParametresSeance { Graine = 5, Volte = false, Partants = 6 }, new[] { Joueur() });
            Coureur moi = s.CoureurDe(1);
            // At most 5400 steps, or until the start is clean or the runner is out.
            for (int i = 0; i < 60 * 90 && s.Phase == PhaseCourse.MiseEnPlace; i++)
            {
                s.Commander(moi, new CommandeDriver { Allure = 1, Attaque = true });
                s.Etape();
            }
            Assert.True(moi.Disqualifie);
            // The third false start puts the runner out, with MotifDepart as the reason.
            Assert.Equal(3, moi.FautesDepart);
            Assert.Equal(Coureur.MotifDepart, moi.MotifDisqualification);
            Assert.Contains(s.Annonces, a => a.Texte.StartsWith("Départ repris !"));
            Assert.Contains(s.Annonces, a => a.Texte.Contains("déclaré non partant"));
        }

        [Fact]
        public void LesCommandesReglentLAllureEtLeGalopDisqualifie()
        {
            var s = new SeanceCourse(new ParametresSeance { Graine = 9, Partants = 6 }, new[] { Joueur() });
            Coureur moi = s.CoureurDe(1);
            // Each command switches the mode on its own: Retenir, then Allure, then Attaque.
            s.Commander(moi, new CommandeDriver { Retenir = true });
            Assert.Equal(Mode.Retenir, moi.ModeCourse);
            s.Commander(moi, new CommandeDriver { Allure = 1 });
            Assert.Equal(Mode.Allure, moi.ModeCourse);
            s.Commander(moi, new CommandeDriver { Attaque = true });
            Assert.Equal(Mode.Attaque, moi.ModeCourse);

            // À fond d'un bout à l'autre, sans jamais retenir : fautes, puis la disqualification.
            Courir(s, x => { if (x.Phase == PhaseCourse.Course) x.Commander(moi, new CommandeDriver { Allure = 1, Attaque = true, Sprint = 1 }); });
            Assert.True(moi.Fautes > 0);
            Assert.Contains(s.Annonces, a => a.Numero == moi.Numero && a.Texte.StartsWith("Au galop !"));
            Assert.True(moi.Disqualifie);
            Assert.Contains(s.Annonces, a => a.Texte.StartsWith("Disqualifié : "));

            // Un joueur qui rend les rênes n'est plus commandé.
            var t = new SeanceCourse(new ParametresSeance { Graine = 9, Partants = 6 }, new[] { Joueur(4) });
            // Once player 4 gives up the reins, its runner is driven by the simulation.
            t.Abandonner(4);
            Assert.False(t.CoureurDe(4).PiloteParLeJoueur);
            // After Reprendre(4, 8) succeeds, exactly one runner is piloted: the one CoureurDe(8)
            // returns, and JoueurDe maps it back to 8.
            Assert.True(t.Reprendre(4, 8));
            Assert.Same(t.CoureurDe(8), t.Course.Coureurs.Single(r => r.PiloteParLeJoueur));
            Assert.Equal(8, t.JoueurDe(t.CoureurDe(8)));
        }

        [Fact]
        public void LesCotes()
        {
            var s = new SeanceCourse(new ParametresSeance { Graine = 21, Partants = 12 }, null);
            // Each price stays between 1.8 and 99.
            Assert.All(s.Course.Coureurs, r => Assert.InRange(r.Cote, 1.8, 99));
            // The favourite is the runner whose odds are lowest, and it heads the three-runner
            // Selection.
            Assert.Equal(s.Course.Coureurs.OrderBy(r => r.Cote).First().Cote, s.Course.Coureurs.Single(r => r.Numero == Cotes.Favori(s.Course)).Cote);
            Assert.Equal(Cotes.Favori(s.Course), Cotes.Selection(s.Course, 3)[0]);
            // Text uses a comma for decimals, drops the decimals for whole numbers, and shows a
            // dash for 0.
            Assert.Equal("3,1", Cotes.Texte(3.1));
            Assert.Equal("12", Cotes.Texte(12));
            Assert.Equal("—", Cotes.Texte(0));
        }

        [Fact]
        public void LaReunionProgrammeClasseEtInscrit()
        {
            for (int n = 1; n <= 9; n++)
            {
                // For 1 to 9, the programme has exactly n races and always ends with the Grand
                // Prix.
                Assert.Equal(n, Reunion.Programme(n).Length);
                Assert.Equal("Grand Prix du Grand-Bois", Reunion.Programme(n).Last().Nom);
            }
            // Counts below 1 give a single race, and counts above 9 are capped at 9.
            Assert.Single(Reunion.Programme(0));
            Assert.Equal(9, Reunion.Programme(40).Length);

            var a = new Engage { Pseudo = "A" }; var b = new Engage { Pseudo = "B" }; var c = new Engage { Pseudo = "C" };
            Reunion.Inscrire(a, 1, true, 120000);   // vainqueur disqualifié : rien
            // A disqualified entrant gets no points, win or prize money, yet DernierePlace is
            // still set.
            Assert.Equal((0, 0, 0L, 1), (a.Points, a.Victoires, a.Gains, a.DernierePlace));
            Reunion.Inscrire(b, 2, false, 120000);
            // Second place is worth 12 points and a quarter of the purse: 30000 of 120000.
            Assert.Equal((12, 0, 30000L), (b.Points, b.Victoires, b.Gains));
            Reunion.Inscrire(c, 1, false, 100000);
            Reunion.Inscrire(c, 11, false, 100000);
            // A win earns 15 points and half the purse (50000 of 100000); 11th earns nothing, so
            // DerniersPoints ends at 0.
            Assert.Equal((15, 1, 50000L, 0), (c.Points, c.Victoires, c.Gains, c.DerniersPoints));
            Reunion.Inscrire(a, 4, false, 10000);
            Reunion.Inscrire(a, 5, false, 10000);   // 8 + 6 = 14 points, comme B sans victoire
            var b2 = new Engage { Pseudo = "B2", Points = 14, Gains = 900 };
            // C leads with 15 points and a win; A, B2 and B are level on 14 points with no wins
            // and are expected in that order.
            Assert.Equal(new[] { "C", "A", "B2", "B" }, Reunion.Classer(new[] { b, b2, c, a }).Select(e => e.Pseudo));
        }

        [Fact]
        public void LesFerrures()
        {
            // Heavy ground drains more than good ground.
            Assert.True(Ferrures.DrainTerrain(Ferrures.Lourd) > Ferrures.DrainTerrain(Ferrures.Bon));
            // Unshod on all four is faster than shod at 70 on good ground, and at 40 on heavy
            // ground it carries a higher fault multiplier.
            Assert.True(Ferrures.MultiplicateurVitesse(Ferrures.DeferreDes4, 70, Ferrures.Bon, 0) > Ferrures.MultiplicateurVitesse(Ferrures.Ferre, 70, Ferrures.Bon, 0));
            Assert.True(Ferrures.MultiplicateurFaute(Ferrures.DeferreDes4, 40, Ferrures.Lourd) > Ferrures.MultiplicateurFaute(Ferrures.Ferre, 40, Ferrures.Lourd));
            // Two generators with the same seed must draw the same going, always from 0 to 3.
            var r1 = new Random(4); var r2 = new Random(4);
            for (int i = 0; i < 50; i++)
            {
                int t = Ferrures.TirerTerrain(r1);
                Assert.InRange(t, 0, 3);
                Assert.Equal(t, Ferrures.TirerTerrain(r2));
            }
        }

        [Fact]
        public void LeCatalogueEstReproductible()
        {
            // The same number always gives the same horse, and the next number gives a different
            // card.
            ChevalEcurie a = Catalogue.Cheval(1234), b = Catalogue.Cheval(1234), c = Catalogue.Cheval(1235);
            Assert.Equal(a.Nom, b.Nom);
            Assert.Equal(Catalogue.Fiche(a), Catalogue.Fiche(b));
            Assert.Equal(a.Qualites, b.Qualites);
            Assert.NotEqual(Catalogue.Fiche(a), Catalogue.Fiche(c));
            Assert.Equal(Ecurie.Tirer(77).Nom, Ecurie.Tirer(77).Nom);
        }

        [Fact]
        public void LaTenueTientDansUnEntier()
        {
            // The default outfit packs to 0 and unpacks back to an equal outfit.
            Assert.Equal(0, new Tenue().Emballer());
            Assert.Equal(new Tenue(), Tenue.Deballer(0));
            // Every field is set to a value other than its default, so a field lost in packing
            // breaks the round trip.
            var t = new Tenue { Casaque2 = 21, Toque2 = 3, MotifCasaque = 18, MotifToque = 9, Bonnet = 7, Guetres = 21, Sulky = 1, Oeilleres = true };
            Assert.Equal(t, Tenue.Deballer(t.Emballer()));
        }
    }
}
