#nullable disable

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using LanmeRex.Simulation;

namespace LanmeRex.Jeu
{
    /// <summary>Tableau de bord de la course, rafraîchi à chaque image : position, allure, souffle, risque de faute,
    /// réserve, état du cheval et classement.</summary>
    public sealed partial class InterfaceCourse : MonoBehaviour
    {
        public void Rafraichir()
        {
            if (course == null || course.LaCourse == null || course.Joueur == null || _place == null) return;

            AdapterEcran();
            Course c = course.LaCourse;
            Coureur j = course.Suivi ?? course.Joueur;
            float tempsReel = Time.unscaledDeltaTime;

            // La course affichée change avec la caméra "gagnant" et avec les scènes enchaînées sans rechargement :
            // l'annonce repart alors de zéro.
            if (!ReferenceEquals(c, _courseAffichee))
            {
                _courseAffichee = c;
                _annonceAvant = "";
            }

            bool miseEssai = course.Phase == PhaseCourse.Echauffement;
            bool miseEnPlace = course.Phase == PhaseCourse.MiseEnPlace || miseEssai;
            bool arrivee = course.Phase == PhaseCourse.Arrivee;

            // L'aide du départ : en mode simple, elle se retire d'elle-même après quelques secondes.
            if (miseEnPlace) _depuisMiseEnPlace += tempsReel; else _depuisMiseEnPlace = 0f;
            bool affichageAide = miseEnPlace && (!_simple || _depuisMiseEnPlace < 9f);
            if (_aideBoite != null && _aideBoite.activeSelf != affichageAide) _aideBoite.SetActive(affichageAide);

            // Disqualified reads "DAI"; places outside the Places table fall back to "Ne".
            _place.text = miseEnPlace ? "—" : j.Disqualifie ? "DAI" : j.Place >= 0 && j.Place < Places.Length ? Places[j.Place] : j.Place + "e";
            _place.color = j.Disqualifie ? Rouge : Or;
            // N·Total, sur la même ligne que le classement : rafraîchi au rythme du chrono, pas à chaque image.
            if (_placeSur.text.Length == 0 || Time.unscaledTime >= _prochainChrono)
                _placeSur.text = "/ " + c.Coureurs.Count;

            // Clamped at zero so a horse past the line never shows negative metres or a negative
            // forecast.
            double aParcourir = Math.Max(0d, c.Distance - j.X);
            // Le **terrain** : le mot en or quand le terrain est lourd.
            if (_terrain != null)
            {
                string t = course.Terrain >= 0 ? "TERRAIN " + Ferrures.NomsTerrain[Mathf.Clamp(course.Terrain, 0, 3)].ToUpperInvariant() : "";
                if (_terrain.text != t) { _terrain.text = t; _terrain.color = course.Terrain >= 2 ? Or : Pale; }

            }

            // Cadencé : ça saute d'une valeur à l'autre plusieurs fois par seconde, illisible, et chaque affectation
            // de texte est une reconstruction de l'étiquette.
            if (Time.unscaledTime >= _prochainChrono)
            {
                string zone = c.Piste != null ? ZonesPiste.Nom(ZonesPiste.Zone(c.Piste, c.Piste.S0 + j.X, aParcourir, j.X)) : "";
                string suffixe = zone.Length > 0 ? " · " + zone : " à parcourir";
                _distance.text = miseEssai ? "Échauffement" : miseEnPlace ? "Mise en ligne" : j.Fini >= 0 ? "Arrivé" : ((int)aParcourir).ToString("N0") + " m" + suffixe;
            }

            // j.X over the distance; a zero distance gives infinity or NaN as a double, so the
            // clamp is what keeps the bar within its bounds.
            float avancee = Mathf.Clamp01(System.Convert.ToSingle(j.X / c.Distance));
            _progressionJoueur.sizeDelta = new Vector2(_progressionFond.rect.width * avancee, 0f);

            bool attaque = j.ModeCourse == Mode.Attaque;
            string vitesse = miseEnPlace ? "—" : Mathf.RoundToInt((float)j.V * 3.6f) + " km/h";
            // En compact, la vitesse a sa propre étiquette ; sinon elle suit l'allure sur la même ligne.
            if (_vitesseTexte != null && _compact) _vitesseTexte.text = vitesse;
            _allure.text = (attaque ? "ATTAQUE" : NomsAllures[j.AllureEffective]) + (_compact ? "" : "   ·   " + vitesse);
            _allure.color = attaque ? Rouge : Encre;
            // Les cinq crans d'allure : en compact une jauge qui se remplit, sinon le seul cran de l'allure courante.
            for (int i = 0; i < 5; i++)
            {
                if (_crans[i] == null) continue;
                bool actif = _compact ? i <= j.AllureEffective : i == j.AllureEffective;
                _crans[i].color = actif ? (attaque ? Rouge : Or) : FondClair;
            }

            float stamina = (float)(j.Stamina / j.StaminaMax);
            _souffle.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(stamina), 1f);
            _souffle.color = stamina < 0.25f ? Rouge : (stamina < 0.5f ? Or : Vert);
            _souffleValeur.text = stamina < 0.08f ? "À BOUT" : Pourcent(stamina);

            // Prévision de souffle : la pente est lissée d'une image à l'autre et repart de zéro à chaque nouvelle course
            // comme pendant la mise en place.
            if (!ReferenceEquals(_courseSouffle, c) || _souffleAvant < 0f || miseEnPlace)
            {
                _courseSouffle = c;
                _souffleAvant = stamina;
                _penteSouffle = 0f;
            }
            else if (tempsReel > 0f)
            {
                // Exponential smoothing of the breath slope per second: the blend factor 1 −
                // e^(−0.35·dt) keeps the smoothing independent of frame rate. At 60 images/s each
                // frame moves about 0.6 % towards the raw slope, so a single jump barely shows.
                _penteSouffle = Mathf.Lerp(_penteSouffle, (stamina - _souffleAvant) / tempsReel, 1f - Mathf.Exp(-tempsReel * 0.35f));
                _souffleAvant = stamina;
            }
            float vitessePrevision = (float)Math.Max(3d, j.V);
            // Forecast breath at the post: current breath plus slope times the seconds still to
            // run. Speed is floored at 3 m/s so a standing horse does not make the remaining time
            // blow up.
            float souffleAuPoteau = stamina + _penteSouffle * (float)aParcourir / vitessePrevision;
            // Distance before the post where breath reaches zero, only when breath is clearly
            // falling; otherwise −1. Example: breath 0.4, slope −0.01/s, 12 m/s, 900 m to go: dry
            // after 0.4/0.01·12 = 480 m, so 420 m before the post.
            float aSecAvantPoteau = _penteSouffle < -0.0001f ? (float)aParcourir - stamina / -_penteSouffle * vitessePrevision : -1f;

            // Le plafond du souffle, marqué sur la jauge tant qu'il n'est pas au plein.
            float plafond = Mathf.Clamp01((float)(j.PlafondSouffle / j.StaminaMax));
            _plafond.gameObject.SetActive(plafond < 0.98f);
            _plafond.rectTransform.anchorMin = new Vector2(plafond, 0.5f);
            _plafond.rectTransform.anchorMax = new Vector2(plafond, 0.5f);
            _plafond.rectTransform.anchoredPosition = Vector2.zero;
            _plafond.rectTransform.sizeDelta = new Vector2(4f, MarqueLargeur);

            // Au trot, la barre de risque montre le risque de faute ; une fois au galop, elle décompte les foulées
            // tolérées jusqu'au poteau.
            bool auGalop = c.Disc == Discipline.Trot && j.Faute > 0 && !j.Disqualifie;
            float risqueAuSpot = c.Disc == Discipline.Trot ? (float)j.RisqueFaute : 0f;
            // Tolerated gallop strides for the distance still to run, at least 1, so the gallop
            // bar's division below never divides by zero.
            int fouleesDansLaCourse = Mathf.Max(1, Mathf.FloorToInt(Convert.ToSingle(
                Coureur.FouleesTolerees(c.Distance - j.X))));
            // In gallop, the bar fills with strides already galloped over strides tolerated; the
            // text is capped at the total so it never reads "7 / 5".
            float risque = auGalop ? Mathf.Clamp01((float)j.FouleesGalop / fouleesDansLaCourse) : 0f;
            _risque.rectTransform.anchorMax = new Vector2(auGalop ? risque : Mathf.Clamp01(risqueAuSpot), 1f);
            bool alerteRisque = risqueAuSpot >= 0.7f;
            bool alerte = auGalop || alerteRisque;
            // Pulses between 0 and 1 about twice a second while alerting; 1 otherwise, so colours
            // stay steady.
            float agitation = alerte ? Mathf.Sin(Time.unscaledTime * 12f) * 0.5f + 0.5f : 1f;
            _risque.color = (alerte ? RougeVif : risqueAuSpot >= 0.45f ? Orange : Vert)
                * new Color(1f, 1f, 1f, alerte ? Mathf.Lerp(0.5f, 1f, agitation) : 1f);
            // Le repère et la zone rouges ne servent qu'au risque de faute, pas au décompte des foulées de galop.
            bool repereRouge = !auGalop;
            if (_repereRouge.gameObject.activeSelf != repereRouge)
            {
                _repereRouge.gameObject.SetActive(repereRouge);
                _zoneRouge.gameObject.SetActive(repereRouge);
            }

            _risqueTitre.text = _compact
                ? (auGalop ? "GALOP" : "RISQUE")
                : (auGalop ? "FOULÉES DE GALOP" : "RISQUE DE FAUTE");
            _risqueTexte.text = auGalop
                ? Mathf.Min(fouleesDansLaCourse, Mathf.CeilToInt((float)j.FouleesGalop)) + " / " + fouleesDansLaCourse
                : j.Desuni > 0
                    ? "RETENEZ !"
                    : alerteRisque
                        ? "ROUGE !"
                        : risqueAuSpot >= 0.45f ? "ATTENTION" : "";
            _risqueTexte.color = alerte ? RougeVif : Orange;

            // La RÉSERVE : "GO !" quand le moment d'attaquer est venu, "EN COURS" en attaquant, "VIDE" à l'épuisement,
            // sinon la valeur.
            float reserveValeur = Mathf.Clamp01((float)(j.Reserve / 100));
            bool enCourse = !miseEnPlace && j.Fini < 0 && !j.Disqualifie;
            // Attack is advised only in the race, not already attacking, with more than 15 reserve
            // and inside the horse's own attack distance.
            bool gagneLAttaque = enCourse && !attaque && j.Reserve > 15 && c.Distance - j.X <= j.DistanceAttaque;
            float glowAttaque = gagneLAttaque ? Mathf.Sin(Time.unscaledTime * 6f) * 0.5f + 0.5f : 1f;
            _reserve.rectTransform.anchorMax = new Vector2(reserveValeur, 1f);
            _reserve.color = attaque ? Rouge : gagneLAttaque ? Color.Lerp(Or, Vert, glowAttaque) : reserveValeur < 0.15f ? Pale : Or;
            _reserveTexte.text = attaque ? "EN COURS" : reserveValeur < 0.05f ? "VIDE" : gagneLAttaque ? "GO !" : Pourcent(reserveValeur);
            _reserveTexte.color = attaque ? Rouge : gagneLAttaque ? Vert : Encre;

            // Les teintes du moral : abattu si bas, en feu si haut, l'entre-deux en or.
            float moral = Mathf.Clamp01((float)(j.Moral / 100));
            _moral.rectTransform.anchorMax = new Vector2(moral, 1f);
            _moral.color = moral < 0.3f ? Rouge : moral < 0.55f ? Or : Vert;
            _moralTexte.text = moral < 0.3f ? "ABATTU" : moral < 0.55f ? "HÉSITANT" : moral < 0.8f ? "CONFIANT" : "EN FEU";
            _moralTexte.color = Encre;

            // L'état : un seul message, le plus urgent d'abord.
            if (miseEssai)
            {
                int effective = attaque ? 4 : j.AllureEffective;
                _etat.text = j.Chaleur > 85 ? "IL SURCHAUFFE : BAISSEZ L'ALLURE" : effective >= 3 ? "IL CHAUFFE VITE, MAIS IL S'USE" : effective == 2 ? "AU TRAIN : IL SE PRÉPARE BIEN" : "TROP DOUX : IL RESTE FROID";
                _etat.color = j.Chaleur > 85 ? Rouge : effective == 2 ? Vert : Or;
            }
            else if (j.Disqualifie) { _etat.text = "DISQUALIFIÉ"; _etat.color = Rouge; }
            else if (auGalop) { _etat.text = "AU GALOP : RESTEZ SUR RETENIR (MAJ)"; _etat.color = Rouge; }
            else if (enCourse && j.Desuni > 0) { _etat.text = "IL SE DÉSUNIT : RETENEZ !"; _etat.color = agitation < 0.5f ? Rouge : Or; }
            else if (enCourse && j.Contact > 0.3) { _etat.text = c.Attele ? "TROP PRÈS DU SULKY" : "TROP PRÈS D'UN CHEVAL"; _etat.color = Rouge; }
            else if (enCourse && attaque && j.Enferme) { _etat.text = "ENFERMÉ : DÉBOÎTEZ D'ABORD"; _etat.color = Rouge; }
            else if (enCourse && attaque && j.Aspiration > 0) { _etat.text = "DANS L'ASPIRATION !"; _etat.color = Vert; }
            else if (enCourse && attaque && c.Distance - j.X > j.DistanceAttaque * 1.25 + 60) { _etat.text = "TROP TÔT : ÇA NE TIENDRA PAS"; _etat.color = Or; }
            else if (gagneLAttaque) { _etat.text = "ATTAQUEZ MAINTENANT"; _etat.color = Vert; }
            else if (enCourse && stamina < 0.25f) { _etat.text = "IL FATIGUE"; _etat.color = Rouge; }
            else if (enCourse && j.Reprise > 0) { _etat.text = "IL REPREND SON TROT"; _etat.color = Or; }
            else if (enCourse && j.Froid > 0 && j.X < 1000) { _etat.text = "PARTI FROID : PRUDENCE AU DÉPART"; _etat.color = Or; }
            else if (enCourse && !attaque && aParcourir > 300 && aParcourir < 1800 && stamina < PanneauDiscret
                     && souffleAuPoteau < 0.02f && aSecAvantPoteau > 150f && aSecAvantPoteau < aParcourir - 250)
                // Le seul conseil tiré de la prévision : à ce train, le cheval sera à sec avant le poteau.
                { _etat.text = "À CE TRAIN, À SEC À " + Mathf.RoundToInt(aSecAvantPoteau / 50f) * 50 + " M DU POTEAU"; _etat.color = Or; }
            else
            {
                string etatRessource = j.Enferme ? "ENFERMÉ" : j.Abrite ? (j.Recupere ? "À L'ABRI · RÉCUPÈRE" : "À L'ABRI") : j.NezAuVent ? (j.EnEpaisseur ? "NEZ AU VENT EN ÉPAISSEUR" : "NEZ AU VENT") : "";
                _etat.text = enCourse && j.Rythme ? (etatRessource.Length > 0 ? etatRessource + " · EN RYTHME" : "EN RYTHME") : etatRessource;
                _etat.color = j.Enferme ? Rouge : j.Abrite || j.Rythme ? Vert : Or;
            }

            // Mise en ligne : le temps qui reste avant le départ et la place par rapport à l'aile ou à l'élastique ;
            // à l'échauffement, la jauge de chaleur.
            Depart dep = course.LeDepart;
            // Seconds before the start: the car's distance behind the line (CarX negative) over
            // its speed, speed floored at 1. A car under 0.1 m/s counts as 99 s, which keeps the
            // panel shown.
            double avantDepart = dep != null && dep.V >= 0.1 ? Math.Max(0, -dep.CarX / Math.Max(1, dep.V)) : 99;
            _miseEnLigne.SetActive(
                (miseEnPlace && dep != null && avantDepart > 2) || miseEssai);
            if (miseEssai)
            {
                double chaleur = j.Chaleur;
                _miseTitre.text = "ÉCHAUFFEMENT  ·  ENCORE " + Mathf.CeilToInt(Convert.ToSingle(course.EchauffementReste)) + " s";
                // Heat 55 to 85 % is ready, above 85 overheated, below 55 still cold; the same
                // bounds appear in the detail text.
                double essai = chaleur > 85 ? 2 : chaleur >= 55 ? 1 : 0;
                _miseEtat.text = essai > 1 ? "SURCHAUFFE" : essai > 0 ? "PRÊT À COURIR" : "ENCORE FROID";
                _miseEtat.color = essai > 1 ? Rouge : essai > 0 ? Vert : Or;
                _miseDetail.text = "chaleur " + Mathf.RoundToInt(Convert.ToSingle(chaleur)) + " %  ·  idéal entre " + 55 + " et " + 85 + " %";
                float partChaleur = Mathf.Clamp01(Convert.ToSingle(chaleur / 100));
                _miseJauge.anchorMin = new Vector2(partChaleur, 0f);
                _miseJauge.anchorMax = new Vector2(partChaleur, 1f);
                _miseJauge.anchoredPosition = Vector2.zero;
            }
            else if (miseEnPlace && course.LeDepart != null)
            {
                Depart depart = course.LeDepart;
                if (depart.Volte && depart.V < 0.1)
                {
                    // Départ volté, à l'arrêt : la volte, chacun repart dans sa ligne.
                    _miseTitre.text = "DÉPART VOLTÉ  ·  LA VOLTE";
                    _miseEtat.text = "DEMI-TOUR";
                    _miseEtat.color = Or;
                    _miseDetail.text = "le long de la lice extérieure, puis chacun remonte dans sa ligne";
                    _miseJauge.anchorMin = new Vector2(0f, 0f);
                    _miseJauge.anchorMax = new Vector2(0f, 1f);
                    _miseJauge.anchoredPosition = Vector2.zero;
                }
                else
                {
                    // Same countdown as above, clamped at zero once the car has passed the line.
                    double tempsRestant = Math.Max(0, -depart.CarX / Math.Max(1, depart.V));
                    double ecart = depart.LigneANePasFranchir - j.X;
                    _miseTitre.text = (depart.Volte ? "DÉPART VOLTÉ" : "AUTOSTART") + "  ·  DÉPART DANS " + tempsRestant.ToString("0.0") + " s";
                    // Under 0.7 m is too close, 0.7 to 4 m is right, beyond that is too far back.
                    if (ecart < 0.7)
                    {
                        _miseEtat.text = depart.Volte ? "SUR L'ÉLASTIQUE" : "TROP PRÈS DE L'AILE";
                        _miseEtat.color = Rouge;
                    }
                    else if (ecart < 4)
                    {
                        _miseEtat.text = "BIEN PLACÉ";
                        _miseEtat.color = Vert;
                    }
                    else
                    {
                        _miseEtat.text = "TROP LOIN";
                        _miseEtat.color = Or;
                    }
                    _miseDetail.text = ecart > 0 ? ecart.ToString("0.0") + (depart.Volte ? " m derrière l'élastique" : " m derrière l'aile") : depart.Volte ? "élastique franchi" : "aile coiffée";
                    // The gauge fills as the gap to the wing or elastic shrinks: 12 m or more
                    // shows empty, 0 m shows full; 3 m gives 0.75.
                    float rempli = 1f - Mathf.Clamp01(Convert.ToSingle(ecart / 12));
                    _miseJauge.anchorMin = new Vector2(rempli, 0f);
                    _miseJauge.anchorMax = new Vector2(rempli, 1f);
                    _miseJauge.anchoredPosition = Vector2.zero;
                }
            }

            RafraichirCompteARebours(tempsReel);

            // Les lignes de vitesse : seulement en attaque, selon la ligne droite vue par la caméra, et retournées
            // au hasard à intervalles courts.
            if (_lignesVitesse != null)
            {
                float devoilement = arrivee || !attaque ? 0f : CameraCourse.LigneDroite;
                bool visibles = devoilement > 0.02f;
                if (_lignesVitesse.gameObject.activeSelf != visibles) _lignesVitesse.gameObject.SetActive(visibles);
                if (visibles)
                {
                    _lignesVitesse.color = new Color(1f, 1f, 1f, 0.7f * devoilement);
                    if (Time.unscaledTime >= _prochainesLignes)
                    {
                        _prochainesLignes = Time.unscaledTime + 0.05f;
                        _lignesVitesse.rectTransform.localEulerAngles = new Vector3(0f, 0f, UnityEngine.Random.Range(0f, 360f));
                    }
                }
            }

            // Annonce qui entre par le bord plutôt que d'apparaître d'un coup.
            if (course.Annonce != _annonceAvant)
            {
                _annonceAvant = course.Annonce;
                _annonceTexte.text = course.Annonce;
                _annonceDepuis = 0f;
            }
            _annonceDepuis += tempsReel;
            bool decompteMiseEnLigne = miseEnPlace || (course != null && course.EnPresentation);
            float persistanceAnnonce = _compact ? 3f : 4f;
            // Hidden when empty or during the line-up in the simple and compact modes; otherwise
            // it fades in over 0.2 s and fades out ahead of the persistence time (3 s compact, 4 s
            // otherwise).
            float visibiliteAnnonce = string.IsNullOrEmpty(_annonceTexte.text) || (_simple && miseEnPlace && course.LeDepart != null) || (_compact && decompteMiseEnLigne)
                ? 0f
                : Mathf.Clamp01(_annonceDepuis / 0.2f) * Mathf.Clamp01((persistanceAnnonce - _annonceDepuis) / PanneauDiscret);
            // Pendant la présentation des partants, l'annonce porte le compte à rebours du départ.
            if (course != null && course.EnPresentation && !arrivee && !_compact)
            {
                _annonceTexte.text = "PRÉSENTATION DES PARTANTS  ·  DÉPART DANS " + Mathf.CeilToInt(Convert.ToSingle(course.PresentationReste)) + " s";
                _annonceGroupe.alpha = 1f;
            }
            else _annonceGroupe.alpha = arrivee ? 0f : visibiliteAnnonce;
            float ancrageAnnonce = _compact ? -(Ecran.Portrait ? 1190f : 380f) : Ecran.Portrait ? -680f : miseEnPlace ? -228f : -40f;
            // Slides in 20 px from above during the first 0.25 s.
            _annonce.anchoredPosition = new Vector2(0f, ancrageAnnonce + (1f - Mathf.Clamp01(_annonceDepuis / 0.25f)) * 20f);
            // En compact, le chrono ne reste qu'en portrait.
            bool chronoVisible = !_compact || Ecran.Portrait;
            _chrono.transform.parent.gameObject.SetActive(!miseEnPlace && !arrivee && !_simple && chronoVisible);

            // Chrono et passages : une seule passe sur la course donne le temps, la tête et le dernier 500 m,
            // au rythme du chrono plutôt qu'à chaque image.
            bool majChrono = !ReferenceEquals(_coursePassages, c) || Time.unscaledTime >= _prochainChrono;
            if (!miseEnPlace && majChrono)
            {
                // Splits belong to one race only; a new race empties them so the first split is
                // never taken from the previous race's times.
                if (!ReferenceEquals(_coursePassages, c)) { _coursePassages = c; _passages.Clear(); }

                Coureur tete = null;
                foreach (Coureur k in c.Coureurs)
                    if (!k.Disqualifie && (tete == null || k.X > tete.X)) tete = k;
                double temps = c.Temps;
                // Once the leader has finished, the clock freezes on his finishing time instead of
                // running on; values of 1e8 and above are not taken as a finish time.
                if (tete != null && tete.Fini >= 0 && tete.Fini < 1e8) temps = Math.Min(temps, tete.Fini);
                _chrono.text = Chrono(temps);
                _chronoTete.text = "";

                if (tete != null)
                {
                    // Each 500 m split is back-dated from the leader's current position: elapsed
                    // time minus the metres run past the mark divided by speed (speed floored at 1
                    // m/s). Example: at 1 530 m, 15 m/s and 100 s, the 1 500 m split is 100 −
                    // 30/15 = 98 s. The loop catches up several marks at once after a skipped
                    // refresh.
                    while ((_passages.Count + 1) * 500.0 <= Math.Min(tete.X, c.Distance))
                        _passages.Add(c.Temps - (tete.X - (_passages.Count + 1) * 500.0) / Math.Max(1, tete.V));
                    if (tete.X > 150 && c.Temps > 5)
                        _chronoTete.text = "Tête : n° " + tete.Numero + "  ·  réd. " + ReductionDuMoment(tete, c);
                }

                if (_passages.Count > 0)
                {
                    int n = _passages.Count;
                    // The last 500 m is the gap between the two latest splits, or the first split
                    // itself while only one exists (measured from zero).
                    double dernier500 = _passages[n - 1] - (n > 1 ? _passages[n - 2] : 0);
                    _chronoPartiel.text = "Aux " + (n * 500) + " m : " + Chrono(_passages[n - 1]) + "  ·  500 m en " + Secondes(dernier500);
                }
                else _chronoPartiel.text = "";
            }

            // Petit plan de la piste, masqué là où il n'a rien à apporter : course terminée, ou tableau déjà réduit à l'essentiel (`Reglages.Radar`).
            _plan.gameObject.SetActive(!arrivee && !Reglages.Radar && !_simple && !_compact);
            // Le plan ne se prépare de nouveau que si la course change.
            if (!ReferenceEquals(_coursePlan, c)) PreparerPlan(c);
            for (int i = 0; i < _pointsCoureurs.Count && i < c.Coureurs.Count; i++)
            {
                Coureur k = c.Coureurs[i];
                Image point = _pointsCoureurs[i];
                // Only a horse both disqualified and with three or more start faults leaves the
                // map.
                bool present = !k.Disqualifie || k.FautesDepart < 3;
                if (point.gameObject.activeSelf != present) point.gameObject.SetActive(present);
                if (present)
                {
                    course.Affiche(k, out double s, out double y, out double _);
                    PoserSurPlan(point.rectTransform, PisteMaillage.Monde(course.LaPiste, course.LaPiste.S0 + s, y, 0));
                    // Le cheval du joueur passe au-dessus des autres.
                    if (k.PiloteParLeJoueur) point.transform.SetAsLastSibling();
                }
            }
            RafraichirRadar(c, j, miseEnPlace, arrivee);
            RafraichirCamera(c, arrivee);

            RafraichirChat();
            RafraichirEmojis();
            RafraichirChevalTire(miseEnPlace);
            RafraichirProgramme(c, miseEnPlace, arrivee, tempsReel);
            RafraichirPieces();

            // Le commentaire écrit : il apparaît, tient quelques secondes et s'efface.
            if (course.Commentaire != _commentaireAvant) { _commentaireAvant = course.Commentaire; Tronquer(_commentaireTexte, course.Commentaire); }
            float dureeCrit = course.CommentaireDepuis;
            // Fades in over 0.2 s and out over the last 0.8 s of a 6 s display.
            _commentaireGroupe.alpha = string.IsNullOrEmpty(_commentaireTexte.text) || arrivee || !Reglages.CommentairesEcrits
                ? 0f
                : Mathf.Clamp01(dureeCrit / 0.2f) * Mathf.Clamp01((6f - dureeCrit) / 0.8f);
            if (_programmeMontre) _commentaireGroupe.alpha = 0f;
            if (_programmeMontre && _annonceGroupe != null) _annonceGroupe.alpha = 0f;

            // Frottement : masqué quand il n'y en a pas, arrivée comprise.
            float frottement = Mathf.Clamp01(Convert.ToSingle(j.Frottement / 100));
            // Fades in and out over a third of a second rather than popping.
            _frottementVisible = Mathf.MoveTowards(_frottementVisible, frottement > 0.01f && !arrivee && !j.Disqualifie ? 1f : 0f, tempsReel * 3f);
            _frottementGroupe.alpha = _simple ? 0f : _frottementVisible;
            _frottementBarre.rectTransform.anchorMax = new Vector2(frottement, 1f);
            float frottGlow = frottement > PanneauDiscret ? Mathf.Sin(Time.unscaledTime * RadarMarge) * 0.5f + 0.5f : 1f;
            _frottementBarre.color = Color.Lerp(Or, Rouge, frottement) * new Color(1f, 1f, 1f, Mathf.Lerp(0.5f, 1f, frottGlow));
            _frottementValeur.text = frottement > 0.85f ? "ÇA VA CASSER" : Pourcent(frottement);

            // Le classement se retrie à intervalles courts, pas à chaque image ; à l'arrivée, à chaque image.
            bool majClassement = Time.unscaledTime >= _prochainClassement || arrivee;
            if (majClassement)
            {
                _ordre.Clear();
                _ordre.AddRange(c.Coureurs);
                _ordre.Sort(ParPlace);
                _prochainClassement = Time.unscaledTime + 0.1f;
            }
            List<Coureur> ordre = _ordre;
            // Assumes at least one row exists: the first row's parent carries the whole table.
            _classement[0].racine.transform.parent.gameObject.SetActive(!miseEnPlace && !arrivee);
            _allure.transform.parent.gameObject.SetActive(!arrivee && !(_simple && miseEnPlace));
            if (_renes != null) _renes.gameObject.SetActive(!arrivee && !course.Regarde);
            // Les **commandes** suivent les rênes : absentes en arrivée comme quand on regarde un autre cheval.
            if (_commandes != null) _commandes.gameObject.SetActive(!arrivee && !course.Regarde);
            // Le bandeau de spectateur : absent en arrivée.
            bool bandeauVisible = (course.PeutRegarder) && !arrivee;
            if (_spectateur.activeSelf != bandeauVisible) _spectateur.SetActive(bandeauVisible);
            if (bandeauVisible && Time.unscaledTime >= _prochainChrono)
            {
                string cibleBandeau = course.Spectateur ? "SPECTATEUR" : course.Regarde ? "VOUS REGARDEZ" : "VOTRE CHEVAL";
                _spectateurTexte.text = cibleBandeau + "  ·  " + j.Numero + " " + j.Nom + (!miseEnPlace && j.Place > 0 && !j.Disqualifie ? " (" + (j.Place >= 0 && j.Place < Places.Length ? Places[j.Place] : j.Place + "e") + ")" : "")
                    + (Application.isMobilePlatform
                        ? "   ·   touchez : cheval suivant   ·   bouton CAMÉRA en bas"
                        : "   ·   TAB cheval suivant   ·   L leader" + (course.Spectateur ? "" : "   ·   J le vôtre") + "   ·   C caméra");
            }

            if (!miseEnPlace && !arrivee && majClassement) RemplirClassement(ordre, j, c);

            // Le "/ N" suit la largeur de la place, recalculée seulement quand son texte change.
            if (_place.text != _placeMesuree)
            {
                _placeMesuree = _place.text;
                _placeSur.rectTransform.anchoredPosition = new Vector2(24f + _place.preferredWidth + RadarMarge, -26f);
            }

            // Arrivée : pendant la cérémonie du podium, le panneau d'arrivée et la vue de course s'effacent.
            bool enCeremonie = arrivee && PodiumArrivee.EnCeremonie;
            _arrivee.SetActive(arrivee && !enCeremonie);
            GameObject vueNormale = _place.transform.parent.gameObject;
            // Compared before setting so SetActive is not called each frame.
            if (vueNormale.activeSelf == enCeremonie) vueNormale.SetActive(!enCeremonie);
            // La légende du podium n'est visible que pendant la cérémonie.
            if (_legendePodium != null)
            {
                if (_legendePodium.gameObject.activeSelf != enCeremonie) _legendePodium.gameObject.SetActive(enCeremonie);
                if (_relancePodium != null && _relancePodium.activeSelf != !_enLigne) _relancePodium.SetActive(!_enLigne);
                if (enCeremonie && _legendeNoms.text != PodiumArrivee.Legende) _legendeNoms.text = PodiumArrivee.Legende;
            }

            if (arrivee) RemplirArrivee(ordre, c);
            // Advanced last so every block gated on _prochainChrono above sees the same tick in
            // this frame.
            if (majChrono) _prochainChrono = Time.unscaledTime + 0.1f;
        }

        /// <summary>Les lignes du tableau du classement, selon les places. `c` sert à la réduction du moment.</summary>
        private void RemplirClassement(List<Coureur> ordre, Coureur joueur, Course c)
        {
            Coureur tete = ordre.Count > 0 ? ordre[0] : null;
            // −1 when the player is absent; then the sixth row stays empty.
            int place = ordre.IndexOf(joueur);
            for (int i = 0; i < _classement.Count; i++)
            {
                LigneClassement l = _classement[i];
                Coureur ligne = null;
                // The first five rows show the top five; the following row shows the player only
                // when he is outside the top five.
                if (i < 5) ligne = i < ordre.Count ? ordre[i] : null;
                else if (place >= 5) ligne = joueur;

                l.racine.SetActive(ligne != null);
                if (ligne != null)
                {
                    l.place.text = ligne.Disqualifie ? "—" : ligne.Place.ToString();
                    Tronquer(l.nom, ligne.Numero + "  " + ligne.Nom + (string.IsNullOrEmpty(ligne.Driver) ? "" : "  ·  " + ligne.Driver));
                    l.casaque.color = CourseJeu.CouleurCasaque(ligne);
                    // En mètres derrière la tête ; rien pour la tête elle-même.
                    l.ecart.text = ligne == tete ? "" : ligne.Disqualifie ? "DAI" : "+" + Math.Max(0, tete.X - ligne.X).ToString("0") + " m";
                    l.reduction.text = ReductionDuMoment(ligne, c);

                    bool estJoueur = ligne.PiloteParLeJoueur;
                    l.fond.color = estJoueur ? new Color(Or.r, Or.g, Or.b, 0.22f) : new Color(1f, 1f, 1f, 0f);
                    Polices.Appliquer(l.nom, l.nom.fontSize, estJoueur ? FontStyle.Bold : FontStyle.Normal);
                }
            }
        }
    }
}
