// Tient lieu du moteur Unity (stand-in) : le Transform, sa hiérarchie et le calcul des positions,
// rotations et échelles locales et mondiales.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal List<Transform> _enfants = new List<Transform>();
        Vector3 _position;
        Quaternion _rotation = Quaternion.identity;
        Vector3 _echelle = Vector3.one;

        public Vector3 localPosition { get => _position; set => _position = value; }
        public Quaternion localRotation { get => _rotation; set => _rotation = value; }
        public Vector3 localScale { get => _echelle; set => _echelle = value; }
        public Vector3 localEulerAngles { get => _rotation.EnAngles(); set => _rotation = Quaternion.Euler(value.x, value.y, value.z); }

        public Vector3 position
        {
            get => TransformPoint(Vector3.zero);
            set => _position = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _rotation : _parent.rotation * _rotation;
            set => _rotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        /// <summary>L'échelle mondiale, produit des échelles locales (sans le cisaillement d'une rotation).</summary>
        public Vector3 lossyScale => _parent == null ? _echelle : Produit(_parent.lossyScale, _echelle);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Transform parent => _parent;
        public int childCount => _enfants.Count;

        internal Transform Racine => _parent == null ? this : _parent.Racine;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = RectTransform.VersParent(this, point);
            return _parent == null ? p : _parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            return RectTransform.DepuisParent(this, _parent == null ? point : _parent.InverseTransformPoint(point));
        }

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }

        /// <summary>Change de parent ; worldPositionStays garde la position, la rotation et l'échelle mondiales.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, _parent)) return;
            Vector3 p = position, e = lossyScale;
            Quaternion r = rotation;
            var scene = Racine.gameObject._scene;
            Detacher();
            _parent = parent;
            if (parent == null)
            {
                _parent = null;
                gameObject._scene = scene;
                scene.Racines.Add(gameObject);
            }
            else parent._enfants.Add(this);
            if (worldPositionStays)
            {
                position = p;
                rotation = r;
                _echelle = _parent == null ? e : Quotient(e, _parent.lossyScale);
            }
            Lecteur.Reveiller(gameObject);
        }

        /// <summary>Retire l'objet de son parent, ou des racines de sa scène.</summary>
        internal void Detacher()
        {
            if (_parent != null) _parent._enfants.Remove(this);
            else gameObject._scene.Racines.Remove(gameObject);
            _parent = null;
        }

        List<GameObject> Freres => _parent != null ? null : gameObject._scene.Racines;

        public void SetAsFirstSibling()
        {
            if (_parent != null) { _parent._enfants.Remove(this); _parent._enfants.Insert(0, this); }
            else { Freres.Remove(gameObject); Freres.Insert(0, gameObject); }
        }

        public void SetAsLastSibling()
        {
            if (_parent != null) { _parent._enfants.Remove(this); _parent._enfants.Add(this); }
            else { Freres.Remove(gameObject); Freres.Add(gameObject); }
        }

        /// <summary>Cherche un enfant par son nom, ou par un chemin « a/b/c ».</summary>
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string morceau in n.Split('/'))
            {
                t = t._enfants.Find(e => e.name == morceau);
                if (t == null) return null;
            }
            return t;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t._parent)
                if (t == parent) return true;
            return false;
        }

        public IEnumerator GetEnumerator() => new List<Transform>(_enfants).GetEnumerator();

        /// <summary>Prend la place d'un Transform d'un autre type (un RectTransform ajouté, par exemple).</summary>
        internal void Remplacer(Transform ancien)
        {
            _position = ancien._position;
            _rotation = ancien._rotation;
            _echelle = ancien._echelle;
            _parent = ancien._parent;
            _enfants = ancien._enfants;
            foreach (Transform e in _enfants) e._parent = this;
            if (_parent != null) _parent._enfants[_parent._enfants.IndexOf(ancien)] = this;
            gameObject._composants[gameObject._composants.IndexOf(ancien)] = this;
            ancien._detruit = true;
        }

        static Vector3 Produit(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        static Vector3 Quotient(Vector3 a, Vector3 b) => new Vector3(Diviser(a.x, b.x), Diviser(a.y, b.y), Diviser(a.z, b.z));
        static float Diviser(float a, float b) => b == 0f ? 0f : a / b;
    }
}
