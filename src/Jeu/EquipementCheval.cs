using System;
using UnityEngine;
using LanmeRex.Simulation;

namespace LanmeRex.Jeu
{
    // Habille le cheval du harnachement de course, sans toucher au
    // modèle du cheval ni à ses animations.
    //
    // Les os du rig sont animés à CHAQUE image : chaque pièce est posée en
    // enfant de l'os qu'elle habille et suit ainsi son mouvement.
    public static class EquipementCheval
    {
        // Cuir d'oeillères : d'un noir presque noir (pas le noir pur, trop
        // plat sous le verni).
        private static readonly Color Cuir = new(0.05f, 0.05f, 0.055f);

        /// <summary>
        /// Adds the bonnet, one leg wrap per leg and the blinkers as children of the rig bones; a
        /// null horse or material adds nothing, and a missing bone only skips its own piece.
        /// </summary>
        public static void Equiper(Transform cheval, Material matiere, Tenue tenue)
        {
            if (cheval == null || matiere == null)
                return;
            // The head is looked up once and shared by the bonnet and the blinkers; without it,
            // neither is added.
            var tete = Os(cheval, "Head");
            if (tenue.Bonnet > 0 && tete != null)
                Bonnet(cheval, tete, matiere, CouleursDriver.Couleur(tenue.Bonnet));
            if (tenue.Guetres > 0)
            {
                // Each wrap sleeve sits on the bone above the named bone, so "L Hand" and "L Foot"
                // give the forearm and cannon sleeves, carried by their parent bones.
                var couleur = CouleursDriver.Couleur(tenue.Guetres);
                foreach (string nomOs in new[] { "L Hand", "R Hand", "L Foot", "R Foot" })
                {
                    Transform jambe = Os(cheval, nomOs); // Hand = avant-bras, Foot = canon
                    Guetre(jambe != null ? jambe.parent : null, jambe, matiere, couleur);
                }
            }
            if (tenue.Oeilleres && tete != null)
                Oeilleres(cheval, tete, matiere);
        }

        // Au départ, le bonnet est ôté : on masque ses demi-bonnets.
        public static void Deboucher(Transform cheval)
        {
            if (cheval == null) return;
            // Includes inactive children and only switches off active ones, so calling this again
            // changes nothing; the head band, named "Bonnet (bandeau)", is not matched and stays
            // visible.
            foreach (var transform in cheval.GetComponentsInChildren<Transform>(true))
                if (transform.name == "Bonnet" && transform.gameObject.activeSelf)
                    transform.gameObject.SetActive(false);
        }

        private static void Bonnet(
            Transform cheval, Transform tete, Material matiere, Color couleur)
        {
            var oreilleL = Os(cheval, "Ear L");
            var oreilleR = Os(cheval, "Ear R");
            // With only one ear found, the middle falls back to the head, so the outward tilt is
            // measured from the head instead.
            var milieu = oreilleL != null && oreilleR != null
                ? (oreilleL.position + oreilleR.position) * 0.5f
                : tete.position;
            foreach (var oreille in new[] { oreilleL, oreilleR })
            {
                if (oreille == null) continue;
                // Chaque demi-bonnet coiffe son oreille : tourné vers le haut,
                // un peu vers l'extérieur et vers l'avant du cheval.
                var depuisMilieu = Vector3.ProjectOnPlane(oreille.position - milieu, cheval.up);
                // The outward push is dropped when the ear sits on the middle (length under 1e-3),
                // since normalizing a near-zero vector gives no direction.
                var sens = (cheval.up + (depuisMilieu.sqrMagnitude > 1e-6f ? depuisMilieu.normalized * 0.3f : Vector3.zero)
                            + cheval.forward * 0.15f).normalized;
                // The capsule is centred half its 0.15 length along the tilt, so its base rests on
                // the ear.
                Poser(Piece(PrimitiveType.Capsule, "Bonnet", matiere, couleur),
                    oreille, oreille.position + sens * 0.15f * 0.5f,
                    Quaternion.FromToRotation(Vector3.up, sens),
                    new Vector3(0.085f, 0.093f, 0.07f));
            }
            // Bandeau : relie les deux oreilles, posé sur la tête.
            if (oreilleL != null && oreilleR != null)
            {
                var axe = oreilleR.position - oreilleL.position;
                // The band spans the ears plus 0.08 of overlap: ears 0.2 apart give a 0.28-long
                // band, carried by the head rather than by either ear.
                Poser(Piece(PrimitiveType.Cube, "Bonnet (bandeau)", matiere, couleur),
                    tete, (oreilleL.position + oreilleR.position) * 0.5f,
                    Quaternion.FromToRotation(Vector3.right, axe),
                    new Vector3(axe.magnitude + 0.08f, 0.04f, 0.09f));
            }
        }

        // Un manchon par jambe, porté par l'os du dessus, juste au-dessus de
        // l'os du bas.
        private static void Guetre(
            Transform dessus, Transform bas, Material matiere, Color couleur)
        {
            if (dessus == null || bas == null) return;
            var axe = bas.position - dessus.position;
            // Bones closer than 0.1 give no reliable leg direction, so no sleeve is added.
            if (axe.magnitude < 0.1f) return;
            axe.Normalize();
            // The sleeve is centred 0.17 above the lower bone, along the leg axis.
            Poser(Piece(PrimitiveType.Cylinder, "Guêtre", matiere, couleur),
                dessus, bas.position - axe * 0.17f,
                Quaternion.FromToRotation(Vector3.up, axe),
                new Vector3(0.095f, 0.11f, 0.095f));
        }

        // Deux plaques de cuir à hauteur des yeux, entre les oreilles et les
        // os « Reins_Bn_Head », portées par la tête.
        private static void Oeilleres(
            Transform cheval, Transform tete, Material matiere)
        {
            var oreilleL = Os(cheval, "Ear L");
            var oreilleR = Os(cheval, "Ear R");
            var globeL = Os(cheval, "Reins_Bn_Head_L");
            var globeR = Os(cheval, "Reins_Bn_Head_R");
            if (oreilleL == null || oreilleR == null || globeL == null || globeR == null)
                return;
            var milieuOreilles = (oreilleL.position + oreilleR.position) * 0.5f;
            var milieuGlobes = (globeL.position + globeR.position) * 0.5f;
            // Forward runs from the middle of the ears towards the middle of the "Reins_Bn_Head"
            // bones.
            var devant = (milieuGlobes - milieuOreilles).normalized;
            var milieuYeux = Vector3.Lerp(milieuOreilles, milieuGlobes, 0.36f);
            for (int i = 0; i < 2; i++)
            {
                var oreille = i == 0 ? oreilleL : oreilleR;
                var globe = i == 0 ? globeL : globeR;
                // Au tiers du chemin vers l'oeil, écartées du milieu des yeux.
                var centre = Vector3.Lerp(oreille.position, globe.position, 0.36f);
                // Radial is the sideways direction away from the eye line, with the forward
                // component removed; a plate lying on the middle is skipped, as it has no side to
                // face.
                var radial = Vector3.ProjectOnPlane(centre - milieuYeux, devant);
                if (radial.sqrMagnitude < 1e-8f) continue;
                radial.Normalize();
                var sursol = Vector3.Cross(devant, radial);
                // The cross product's sign depends on the side, so it is flipped to always point
                // up and forward, giving both plates the same orientation.
                if (Vector3.Dot(sursol, cheval.up + cheval.forward) < 0f) sursol = -sursol; // vers le haut
                Poser(Piece(PrimitiveType.Cube, "Œillère", matiere, Cuir),
                    tete, centre + radial * 0.065f + sursol * 0.02f - devant * 0.01f,
                    Quaternion.LookRotation(devant, sursol),
                    new Vector3(0.012f, 0.07f, 0.1f));
            }
        }

        // Primitive nue : son collider est retiré.
        private static GameObject Piece(
            PrimitiveType type, string nom, Material matiere, Color couleur)
        {
            var piece = GameObject.CreatePrimitive(type);
            piece.name = nom;
            var collider = piece.GetComponent<Collider>();
            if (collider != null)
            {
                // Destroy is deferred and only works in play mode; outside play mode the collider
                // must be removed at once.
                if (Application.isPlaying)
                    UnityEngine.Object.Destroy(collider);
                else
                    UnityEngine.Object.DestroyImmediate(collider);
            }
            var rendu = piece.GetComponent<MeshRenderer>();
            rendu.sharedMaterial = matiere;
            rendu.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Teinte portée par la propriété _BaseColor (Lit URP).
            var teinte = new MaterialPropertyBlock();
            teinte.SetColor("_BaseColor", couleur);
            rendu.SetPropertyBlock(teinte);
            return piece;
        }

        private static void Poser(
            GameObject piece, Transform os, Vector3 position, Quaternion rotation,
            Vector3 taille)
        {
            // Placed in world space first, then parented with worldPositionStays, so the piece
            // keeps its world pose and follows the bone from then on.
            piece.transform.SetPositionAndRotation(position, rotation);
            piece.transform.localScale = taille;
            piece.transform.SetParent(os, worldPositionStays: true);
        }

        /// <summary>
        /// Scans every child, inactive ones included, twice: an exact name wins over a suffix
        /// match, so "Head" is not taken by some "X_Head" that comes first.
        /// </summary>
        private static Transform Os(Transform racine, string nom)
        {
            // Exact d'abord, puis l'os qui finit par le nom (quelques rigs
            // préfixent : « armature_Head » reste trouvé)
            var os = racine.GetComponentsInChildren<Transform>(true);
            foreach (var transform in os)
                if (transform.name == nom)
                    return transform;
            foreach (var transform in os)
                if (transform.name.EndsWith(nom))
                    return transform;
            return null;
        }
    }
}
