// Tient lieu du moteur Unity (stand-in) : les rendus (leurs matériaux, leurs blocs de propriétés
// par rendu et par matériau, leurs ombres), les matériaux et leurs propriétés nommées, les
// nuanceurs trouvés par leur nom. Rien n'est dessiné : chacun garde ce qu'on lui donne.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] _materiaux = new Material[0];
        // Les blocs posés sont des copies jamais modifiées ensuite : un clone du rendu peut les partager.
        Dictionary<string, object> _bloc;
        Dictionary<string, object>[] _blocsParMateriau = new Dictionary<string, object>[0];

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        /// <summary>Aucune caméra ne trie rien ici : un rendu allumé sur un objet actif est vu.</summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;

        public Material sharedMaterial
        {
            get => _materiaux.Length > 0 ? _materiaux[0] : null;
            set
            {
                if (_materiaux.Length == 0) _materiaux = new Material[1];
                _materiaux[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materiaux.Clone();
            set => _materiaux = (Material[])value.Clone();
        }

        /// <summary>Pose le bloc pour tout le rendu ; null l'enlève.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) => _bloc = properties?.Copie();

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (_blocsParMateriau.Length <= materialIndex) Array.Resize(ref _blocsParMateriau, materialIndex + 1);
            _blocsParMateriau[materialIndex] = properties?.Copie();
        }

        /// <summary>Remplace le contenu du bloc donné par celui du rendu.</summary>
        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.Remplacer(_bloc);

        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) =>
            dest.Remplacer(materialIndex < _blocsParMateriau.Length ? _blocsParMateriau[materialIndex] : null);
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
    }

    /// <summary>Un nuanceur n'est ici que son nom.</summary>
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> _connus = new Dictionary<string, Shader>();

        public static Shader Find(string name)
        {
            if (!_connus.TryGetValue(name, out Shader s)) _connus[name] = s = new Shader { name = name };
            return s;
        }
    }

    /// <summary>Un matériau : son nuanceur et les propriétés nommées qu'on lui a données.</summary>
    public class Material : Object
    {
        /// <summary>Le matériau par défaut des primitives : une œuvre absente, laissée vierge.</summary>
        internal static readonly Material ParDefaut = new Material((Shader)null) { name = "Default-Material" };

        readonly Dictionary<string, object> _proprietes;

        public Shader shader { get; }

        public Material(Shader shader)
        {
            this.shader = shader;
            _proprietes = new Dictionary<string, object>();
            Resources.Inscrire(this);
        }

        public Material(Material source)
        {
            Resources.Inscrire(this);
            shader = source.shader;
            name = source.name;
            _proprietes = new Dictionary<string, object>(source._proprietes);
        }

        /// <summary>Vrai pour une propriété que le matériau porte, c'est-à-dire qu'on lui a donnée.</summary>
        public bool HasProperty(string name) => _proprietes.ContainsKey(name);
        public Color GetColor(string name) => _proprietes.TryGetValue(name, out object v) && v is Color c ? c : default;
        public void SetColor(string name, Color value) => _proprietes[name] = value;
        public void SetFloat(string name, float value) => _proprietes[name] = value;
        public void SetVector(string name, Vector4 value) => _proprietes[name] = value;
    }

    /// <summary>Des propriétés nommées posées sur un rendu par-dessus ses matériaux.</summary>
    public sealed class MaterialPropertyBlock
    {
        Dictionary<string, object> _valeurs = new Dictionary<string, object>();

        public bool isEmpty => _valeurs.Count == 0;
        public void Clear() => _valeurs.Clear();
        public void SetColor(string name, Color value) => _valeurs[name] = value;
        public void SetVector(string name, Vector4 value) => _valeurs[name] = value;
        public void SetTexture(string name, Texture value) => _valeurs[name] = value;
        public Color GetColor(string name) => _valeurs.TryGetValue(name, out object v) && v is Color c ? c : default;

        internal Dictionary<string, object> Copie() => new Dictionary<string, object>(_valeurs);
        internal void Remplacer(Dictionary<string, object> valeurs) =>
            _valeurs = valeurs == null ? new Dictionary<string, object>() : new Dictionary<string, object>(valeurs);
    }
}
