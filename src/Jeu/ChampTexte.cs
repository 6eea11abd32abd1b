using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// Le champ de saisie du jeu : un encadré (fond) et une ligne de texte (texte). Activé, au toucher
    /// ou par le code, il prend les caractères que tape le clavier, jusqu'à LongueurMax, en capitales
    /// si Majuscules ; Entrée le valide. Tant qu'un champ a le clavier, Saisie est vrai : les
    /// raccourcis du jeu se taisent.
    /// </summary>
    public sealed class ChampTexte : MonoBehaviour, IPointerClickHandler
    {
        public Text texte;
        public Image fond;

        /// <summary>Appelé avec la valeur quand Entrée valide le champ.</summary>
        public Action<string> AValidation;

        /// <summary>Le champ qui a le clavier ; un seul à la fois.</summary>
        static ChampTexte _actif;
        Keyboard _clavier;
        string _valeur = "", _indication = "";

        /// <summary>Vrai tant qu'un champ a le clavier.</summary>
        public static bool Saisie => _actif != null;

        public string Valeur
        {
            get => _valeur;
            set { _valeur = value ?? ""; Afficher(); }
        }

        /// <summary>Ce que le champ montre, vide et sans le clavier.</summary>
        public string Indication
        {
            get => _indication;
            set { _indication = value ?? ""; Afficher(); }
        }

        /// <summary>Le nombre de caractères au plus ; 0, sans limite.</summary>
        public int LongueurMax { get; set; }

        /// <summary>Les lettres tapées passent en capitales.</summary>
        public bool Majuscules { get; set; }

        /// <summary>Prend le clavier, à la place du champ qui l'avait.</summary>
        public void Activer()
        {
            if (_actif == this) return;
            if (_actif != null) _actif.Desactiver();
            _actif = this;
            _clavier = Keyboard.current;
            if (_clavier != null) _clavier.onTextInput += Taper;
            Afficher();
        }

        /// <summary>Rend le clavier.</summary>
        public void Desactiver()
        {
            if (_clavier != null) _clavier.onTextInput -= Taper;
            _clavier = null;
            if (_actif == this) _actif = null;
            Afficher();
        }

        public void OnPointerClick(PointerEventData e) => Activer();

        void OnDisable() => Desactiver();

        void Update()
        {
            if (_actif != this || _clavier == null) return;
            if (_clavier.backspaceKey.wasPressedThisFrame && _valeur.Length > 0) Valeur = _valeur.Substring(0, _valeur.Length - 1);
            if (_clavier.enterKey.wasPressedThisFrame || _clavier.numpadEnterKey.wasPressedThisFrame)
            {
                // Entrée rend le clavier avant de passer la valeur : la validation peut fermer le champ.
                Desactiver();
                AValidation?.Invoke(_valeur);
            }
        }

        void Taper(char c)
        {
            // Entrée et l'effacement arrivent comme des touches, lues dans Update.
            if (char.IsControl(c)) return;
            if (LongueurMax > 0 && _valeur.Length >= LongueurMax) return;
            Valeur = _valeur + (Majuscules ? char.ToUpperInvariant(c) : c);
        }

        /// <summary>La valeur, suivie du curseur tant que le champ a le clavier ; vide, l'indication.</summary>
        void Afficher()
        {
            if (texte == null) return;
            bool actif = _actif == this;
            texte.text = _valeur.Length == 0 && !actif ? _indication : _valeur + (actif ? "|" : "");
        }
    }
}
