// Tient lieu du moteur Unity (stand-in) : le système d'entrées. Un clavier et une souris sont
// branchés ; aucune manette, aucun écran tactile (un bureau). Les touches s'appuient et se relâchent
// par la console du lecteur (touche, appuyer, relacher), les caractères s'y tapent (saisir) ; l'état
// d'une touche se lit par trame.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl
    {
        /// <summary>
        /// Always 0 in this stub, where the Input System reads the axis's current value.
        /// </summary>
        public virtual float ReadValue() => 0f;
    }

    /// <summary>
    /// Un bouton : appuyé à partir d'une trame, relâché à partir d'une autre. La trame de l'appui le
    /// voit enfoncé pour la première fois, celle du relâchement libéré.
    /// </summary>
    public class ButtonControl : AxisControl
    {
        int _appui = -1, _relache = -1;

        bool Tenu => _appui >= 0 && _relache <= _appui;

        public virtual bool isPressed => _appui >= 0 && Time.frameCount >= _appui && !(_relache > _appui && Time.frameCount >= _relache);
        public virtual bool wasPressedThisFrame => _appui >= 0 && Time.frameCount == _appui;
        public override float ReadValue() => isPressed ? 1f : 0f;

        internal void Appuyer(int trame)
        {
            if (!Tenu) _appui = trame;
        }

        internal void Relacher(int trame)
        {
            if (Tenu) _relache = Math.Max(trame, _appui + 1);
        }
    }

    public class KeyControl : ButtonControl { }

    /// <summary>Un bouton qui suit d'autres : enfoncé quand l'un d'eux l'est (Maj, n'importe quelle touche).</summary>
    sealed class BoutonCompose : ButtonControl
    {
        readonly Func<IEnumerable<ButtonControl>> _boutons;
        internal BoutonCompose(Func<IEnumerable<ButtonControl>> boutons) { _boutons = boutons; }

        bool Un(Func<ButtonControl, bool> test)
        {
            foreach (ButtonControl b in _boutons()) if (test(b)) return true;
            return false;
        }

        public override bool isPressed => Un(b => b.isPressed);
        public override bool wasPressedThisFrame => Un(b => b.wasPressedThisFrame);
    }

    public class Vector2Control
    {
        /// <summary>
        /// Always zero in this stub, so pointer and stick deltas never move, unlike the Input
        /// System, which reads the device's state.
        /// </summary>
        public virtual Vector2 ReadValue() => Vector2.zero;
    }

    public class StickControl : Vector2Control
    {
        public AxisControl x { get; } = new AxisControl();
    }

    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; } = new ButtonControl();
        public ButtonControl down { get; } = new ButtonControl();
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();
    }

    public class TouchControl
    {
        public ButtonControl press { get; } = new ButtonControl();
        public Vector2Control startPosition { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
    }
}

namespace UnityEngine.InputSystem
{
    public class InputDevice
    {
        /// <summary>Un clavier et une souris neufs, à chaque démarrage du lecteur.</summary>
        internal static void Brancher()
        {
            Keyboard.current = new Keyboard();
            Mouse.current = new Mouse();
        }
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; internal set; } = new Keyboard();

        /// <summary>Les caractères tapés, un à un.</summary>
        public event Action<char> onTextInput;

        readonly Dictionary<string, KeyControl> _touches = new Dictionary<string, KeyControl>();
        ButtonControl _une, _maj;

        KeyControl Touche(string nom)
        {
            if (!_touches.TryGetValue(nom, out KeyControl t)) _touches[nom] = t = new KeyControl();
            return t;
        }

        /// <summary>
        /// Covers only the keys already created through Touche, so a key whose property was never
        /// read does not count. The Input System's anyKey covers every key on the keyboard.
        /// </summary>
        public ButtonControl anyKey => _une ??= new BoutonCompose(() => _touches.Values);
        public ButtonControl shiftKey => _maj ??= new BoutonCompose(() => new ButtonControl[] { leftShiftKey, rightShiftKey });

        public KeyControl backspaceKey => Touche("backspace");
        public KeyControl cKey => Touche("c");
        public KeyControl digit0Key => Touche("digit0");
        public KeyControl digit1Key => Touche("digit1");
        public KeyControl digit2Key => Touche("digit2");
        public KeyControl digit3Key => Touche("digit3");
        public KeyControl digit4Key => Touche("digit4");
        public KeyControl digit5Key => Touche("digit5");
        public KeyControl digit6Key => Touche("digit6");
        public KeyControl digit7Key => Touche("digit7");
        public KeyControl digit8Key => Touche("digit8");
        public KeyControl digit9Key => Touche("digit9");
        public KeyControl downArrowKey => Touche("downArrow");
        public KeyControl eKey => Touche("e");
        public KeyControl enterKey => Touche("enter");
        public KeyControl escapeKey => Touche("escape");
        public KeyControl jKey => Touche("j");
        public KeyControl leftArrowKey => Touche("leftArrow");
        public KeyControl leftShiftKey => Touche("leftShift");
        public KeyControl lKey => Touche("l");
        public KeyControl numpadEnterKey => Touche("numpadEnter");
        public KeyControl oKey => Touche("o");
        public KeyControl pKey => Touche("p");
        public KeyControl qKey => Touche("q");
        public KeyControl rightArrowKey => Touche("rightArrow");
        public KeyControl rightShiftKey => Touche("rightShift");
        public KeyControl rKey => Touche("r");
        public KeyControl spaceKey => Touche("space");
        public KeyControl tabKey => Touche("tab");
        public KeyControl tKey => Touche("t");
        public KeyControl upArrowKey => Touche("upArrow");
        public KeyControl vKey => Touche("v");

        /// <summary>La touche de ce nom (« space » pour spaceKey…), ou une erreur qui dit les noms connus.</summary>
        internal KeyControl Nommee(string nom)
        {
            PropertyInfo p = typeof(Keyboard).GetProperty(nom + "Key");
            if (p == null || p.PropertyType != typeof(KeyControl))
            {
                var noms = new List<string>();
                foreach (PropertyInfo q in typeof(Keyboard).GetProperties())
                    if (q.PropertyType == typeof(KeyControl)) noms.Add(q.Name.Substring(0, q.Name.Length - 3));
                throw new ArgumentException("touche inconnue « " + nom + " ». Touches : " + string.Join(", ", noms) + ".");
            }
            return (KeyControl)p.GetValue(this);
        }

        internal void Taper(string texte)
        {
            foreach (char c in texte) onTextInput?.Invoke(c);
        }
    }

    public class Pointer : InputDevice
    {
        public Vector2Control delta { get; } = new Vector2Control();
    }

    /// <summary>La souris ; elle ne bouge pas, son bouton gauche s'enfonce le temps d'un clic de la console.</summary>
    public class Mouse : Pointer
    {
        public static Mouse current { get; internal set; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
    }

    /// <summary>Aucune manette n'est branchée.</summary>
    public class Gamepad : InputDevice
    {
        /// <summary>
        /// Always null in this stub. The Input System gives the gamepad last used or added while
        /// one is connected.
        /// </summary>
        public static Gamepad current => null;

        public ButtonControl buttonNorth { get; } = new ButtonControl();
        public ButtonControl buttonSouth { get; } = new ButtonControl();
        public ButtonControl buttonEast { get; } = new ButtonControl();
        public ButtonControl buttonWest { get; } = new ButtonControl();
        public ButtonControl leftShoulder { get; } = new ButtonControl();
        public ButtonControl rightShoulder { get; } = new ButtonControl();
        public ButtonControl leftTrigger { get; } = new ButtonControl();
        public ButtonControl rightTrigger { get; } = new ButtonControl();
        public ButtonControl selectButton { get; } = new ButtonControl();
        public DpadControl dpad { get; } = new DpadControl();
        public StickControl leftStick { get; } = new StickControl();
        public StickControl rightStick { get; } = new StickControl();

        /// <summary>
        /// Does nothing in this stub, and neither does ResetHaptics. On a real gamepad the Input
        /// System sets the rumble motor speeds.
        /// </summary>
        public void SetMotorSpeeds(float lowFrequency, float highFrequency) { }
        public void ResetHaptics() { }
    }

    /// <summary>Pas d'écran tactile : c'est un bureau.</summary>
    public class Touchscreen : Pointer
    {
        /// <summary>
        /// Always null in this stub. The Input System gives the touchscreen last used or added
        /// while one is present.
        /// </summary>
        public static Touchscreen current => null;

        public TouchControl primaryTouch { get; } = new TouchControl();
        public TouchControl[] touches { get; } = new TouchControl[0];
    }
}
