using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace LanmeRex.Jeu {
  public sealed class QualiteAdaptative: UnityEngine.MonoBehaviour
  {
    [Tooltip("L'occlusion ambiante du rendu PC : coupée dès le niveau 1")]
    public ScriptableRendererFeature occlusion;

    public const int           NiveauMax = 3;
    private static bool             _fixe;
    public static bool EnCourse = false;

    /// <summary>Le flou d'arrière-plan : un plein écran par image, sur un navigateur.
    /// On ne le tire qu'au niveau 0, le plus riche.</summary>
    public static bool FlouAutorise => Niveau <= 0;

    /// <summary>Les effets décoratifs (tombées de jetons, tremblés) : tirés sur un petit coin
    /// de l'écran, coupés seulement au dernier cran sur navigateur.</summary>
    public static bool EffetsAutorises => !Web || Niveau < NiveauMax;

    public static void Reinitialiser() { Niveau = -1; _fixe = false; }

    private static bool Web =>
      Application.platform == RuntimePlatform.WebGLPlayer || Application.isMobilePlatform;

    private UniversalRenderPipelineAsset  _asset;
    private float      _echelle, _distanceOmbres;
    private int         _cascades;
    private UpscalingFilterSelection _filtre;
    private int               _msaa;
    private bool                 _hdr;
    private bool     _occlusionActive;

    // Seuil bas choisi exprès : avec les marges plus haut, la retombée se faisait à la
    // moindre seconde un peu plus vive et le jeu essayait des niveaux qui ne passaient pas.
    [Tooltip("Images par seconde visées")]
                              
    public float             cible = 50f;
    private float          _moyenne = 1f / 60f;              // temps moyen du cadre (lissé)
    private float            _depuis;                        // depuis le dernier changement

    // Temps d'un cadre mesuré par le moteur : le plus long du processeur et de la carte
    // graphique, quand la plateforme donne ce dernier. C'est ce qui décide de la retombée.
    private readonly FrameTiming[] _temps = new FrameTiming[1];
    private float                  _cout = 1f / 60f;
    private bool _coutConnu;

    /// <summary>Depuis quand le jeu est redescendu d'un niveau : si le cran plus riche ne
    /// tient pas peu après, on ne le retentera plus.</summary>
    // 99 : le premier bond est permis d'emblée.
    private float           _depuisMontee = 99f;

    /// <summary>Le cran le plus riche que le jeu a gardé assez longtemps pour le croire :
    /// on ne redescend pas en dessous.</summary>
    private static int _plusRichePermis;

    // Les calques des arbres et du paysage lointain, dont on limite la distance de rendu :
    // 8 et 9 (Arbres, Lointain). Le Default (0) contient tout le reste : le relief, le ciel,
    // les bornes.
    public const int    CalqueArbres = 8;
    public const int  CalqueLointain = 9;

    /// <summary>Au plus loin, les arbres se volatilisaient d'un coup : la silhouette plus
    /// fine qu'un pixel sautait et revenait au sol d'un rien, un froissement sur toute la
    /// couronne. Les couches coupent la densité des branches d'un coup sec ; c'est cette
    /// frontière qu'on éloigne d'un cran, assez pour que le changement passe inaperçu et
    /// que la silhouette soit déjà fondue dans le ciel quand on le tire.</summary>
    private const float DistanceArbres  = 1400f;
    private const float DistanceLointain = 1800f;

    private void Awake()
    {
      _asset = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
      if (_asset == null) { enabled = false; return; }

      _echelle = _asset.renderScale;
      _distanceOmbres = _asset.shadowDistance;
      _cascades = _asset.shadowCascadeCount;
      _filtre = _asset.upscalingFilter;
      _msaa = _asset.msaaSampleCount;
      _hdr = _asset.supportsHDR;

      // Sur navigateur et sur mobile, l'anticrénelage multiplie le travail de la carte
      // graphique : on le coupe.
      if (Web) _asset.msaaSampleCount = 1;

      _occlusionActive = (occlusion != null) && occlusion.isActive;

      // Niveau is static, so a level chosen in an earlier scene survives; only Reinitialiser sends
      // it back to -1 for a fresh choice.
      if (Niveau < 0)
      {
        // Forcer un niveau depuis la ligne de commande : captures, comparaisons.
        var args = System.Environment.GetCommandLineArgs();
        int i = System.Array.IndexOf(args, "-niveau");
        if (i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out int force))
        {
          // The command line outranks the player setting, and both freeze the level: Update then
          // never adapts.
          Niveau = Mathf.Clamp(force, 0, NiveauMax);
          _fixe = true;
        }
        // Sinon, la préférence du joueur (Options) ; sans réglage, on estime.
        else if (Reglages.Qualite >= 0)
        {
          Niveau = Mathf.Clamp(Reglages.Qualite, 0, NiveauMax);
          _fixe = true;
        }
        else
          Niveau = NiveauDeDepart();
      }
      Appliquer();
    }

    /// <summary>Le cran de départ, par une estimation grossière : la mémoire, le nombre de
    /// coeurs et le type de carte — on l'ajuste ensuite selon les temps mesurés.</summary>
    private static int NiveauDeDepart()
    {
      if (Application.isMobilePlatform)
      {
        int memoire = SystemInfo.systemMemorySize, coeurs = SystemInfo.processorCount;
        // A non-positive memory size means unknown, so the middle level is taken rather than
        // guessing from cores.
        if (memoire <= 0)
          return 2;

        if (memoire < 3000 || coeurs <= 4) return 3;
        if (memoire >= 6000 && coeurs >= 8) return 1;
        return 2;
      }
      if (Web)
      {
        return 2;
      }

      string carte = SystemInfo.graphicsDeviceName.ToLowerInvariant();
      // Name matching on the device string: a Radeon Graphics without " rx" is taken as
      // integrated; dedicated cards below 2000 MB still start at 1.
      bool graphiqueIntegre = carte.Contains("intel") || carte.Contains("iris")
                              || carte.Contains("uhd")
                              || (carte.Contains("radeon") && carte.Contains("graphics") && !carte.Contains(" rx"));

      if (!graphiqueIntegre && SystemInfo.graphicsMemorySize >= 2000)
        return 0;

      return 1;
    }

    private void Appliquer()
    {
      // Les crans : 0 avec l'occlusion, 1 ombres plus courtes, 2 une seule cascade et
      // rendu réduit, 3 rendu au plancher.
      if (occlusion != null) occlusion.SetActive(_occlusionActive && Niveau == 0);
      // The asset is shared project data; its values are captured in Awake and restored in
      // OnDestroy so editor assets are not left altered.
      _asset.shadowDistance = Niveau == 0 ? _distanceOmbres
                              : Niveau == 1 ? Mathf.Min(_distanceOmbres, 90f)
                              : Niveau == 2 ? 60f
                              // sur navigateur, plus de passe d'ombres du tout.
                              : Web ? 0f : 40f;
      _asset.shadowCascadeCount = Niveau >= 2 ? 1 : _cascades;
      // Le niveau 3 pousse le rendu interne au plancher (0,7 sur navigateur, 0,67 ailleurs).
      // 2 : rendu à 0,8, ombres courtes (60 m).
      _asset.renderScale = Niveau >= NiveauMax ? (Web ? 0.7f : 0.67f)
                           : Niveau == 2 ? 0.8f
                           : _echelle;
      // 3 : sur navigateur, le format flottant s'efface. Sur les autres plateformes, il reste.
      _asset.supportsHDR = (Web ? Niveau < NiveauMax : true) && _hdr;
      _asset.upscalingFilter = Niveau >= 2 ? (Web ? UpscalingFilterSelection.Linear : UpscalingFilterSelection.FSR)
                               : _filtre;

      // On ne fait que relever l'erreur tolérée du relief, jamais la baisser.
      foreach (var t in Terrain.activeTerrains)
        if (t != null)
          t.heightmapPixelError = Mathf.Max(t.heightmapPixelError, Niveau >= 2 ? 10f : 5f);

      // Passing null updates only renderers already collected, and only when the tree-shadow state
      // has changed since the last call.
      AjusterDecor(null);
    }

    /// <summary>Les distances de rendu des arbres et du paysage lointain, réglées sur une
    /// caméra donnée.</summary>
    public static void DistancesDeRendu(Camera camera)
    {
      if (camera == null) return;

      // Un cadre de 32 cases : on n'en règle que deux, les autres gardent l'infini.
      var distances = new float[32];
      // Sur navigateur et mobile, on coupe plus tôt : 0,55 × 1400 et 0,55 × 1800.
      float facteur = Web ? 0.55f : 1f;
      distances[CalqueArbres]   = DistanceArbres * facteur;
      distances[CalqueLointain] = DistanceLointain * facteur;

      // Sphérique : la coupure ne dépend pas de l'orientation de la caméra, et ne balaie
      // donc pas la couronne quand on tourne sur place.
      camera.layerCullSpherical = true;
      camera.layerCullDistances = distances;
    }

    /// <summary>(Ré)applique le cran sur les ombres des arbres : avec une racine, on retient
    /// ses rendus « Arbres » ; sans, on met à jour ceux déjà retenus si le cran a changé.</summary>
    
    public static void AjusterDecor(UnityEngine.Transform racine) {
      if (racine != null) {
        foreach (UnityEngine.MeshRenderer rendu in racine.GetComponentsInChildren<UnityEngine.MeshRenderer>(true))
          if (rendu.name.StartsWith("Arbres")) {
            _arbresRetenus.Add(rendu);
            rendu.shadowCastingMode = OmbresArbres
                                      ? UnityEngine.Rendering.ShadowCastingMode.On
                                      : UnityEngine.Rendering.ShadowCastingMode.Off;
          }
      } else {
        if (_ombresConnues && _ombresAppliquees == OmbresArbres)
          return;

        _ombresConnues = true;
        _ombresAppliquees = OmbresArbres;
        // Renderers destroyed with their scene are dropped before use, as the static list outlives
        // them.
        _arbresRetenus.RemoveAll(r => r == null);

        foreach (UnityEngine.MeshRenderer rendu in _arbresRetenus)
          rendu.shadowCastingMode = OmbresArbres
                                    ? UnityEngine.Rendering.ShadowCastingMode.On
                                    : UnityEngine.Rendering.ShadowCastingMode.Off;
      }
    }

    private static bool _ombresConnues, _ombresAppliquees;
    private static readonly List<MeshRenderer> _arbresRetenus = new();
    /// <summary>
    /// Tree shadows exist only at level 0; changing this threshold needs AjusterDecor(null) to
    /// propagate.
    /// </summary>
    public static bool OmbresArbres => Niveau <= 0;

    /// <summary>
    /// On mobile with a frame cap, the target sits 8% under the cap; at 30 this gives 27.6, as
    /// vsync never reaches the cap exactly.
    /// </summary>
    private float Cible => Application.isMobilePlatform && Application.targetFrameRate > 0
                           ? Application.targetFrameRate * 0.92f
                           : cible;

    private void Update()
    {
      if (_fixe) return;

      float dt = Time.unscaledDeltaTime;
      // Zero or huge deltas, such as a hitch or a resumed tab, are ignored so one frame cannot
      // push the level.
      if (dt <= 0f || dt > 0.5f) return;

      const float Lissage = 1.5f; // s
      // Time-based smoothing weight, so the average responds at the same rate whatever the frame
      // rate; with dt of 0.02 the weight is about 0.03.
      float poids = 1f - Mathf.Exp(-dt * Lissage);
      _moyenne = Mathf.Lerp(_moyenne, dt, poids);

      // Le coût de l'image, par les temps juste passés (le dernier cadre terminé) : côté
      // processeur d'abord, et côté carte en plus quand la plateforme nous le dit.
      FrameTimingManager.CaptureFrameTimings();
      if (FrameTimingManager.GetLatestTimings(1, _temps) > 0 && _temps[0].cpuFrameTime > 0d)
      {
        // Frame timings are in milliseconds; the larger of CPU and GPU is kept, converted to
        // seconds.
        _cout = Mathf.Lerp(_cout, (float)(System.Math.Max(_temps[0].cpuFrameTime, _temps[0].gpuFrameTime) / 1000d), poids);
        // The cost test for climbing back is used only when the GPU time is reported, since the
        // CPU time alone understates the cost.
        _coutConnu = _temps[0].gpuFrameTime > 0d;
      }

      _depuis += dt;
      _depuisMontee += dt;
      // Six seconds after any change before judging again, so the smoothed averages settle on the
      // new level's cost first.
      if (_depuis < 6f) return;

      float imparti = 1f / Cible;

      // Des images trop lentes font monter le niveau (et baisser la qualité), tout de suite.
      if (_moyenne > 1f / (Cible * (EnCourse ? 0.6f : 0.85f)) && Niveau < NiveauMax)
      {
        // Si l'on vient juste de redescendre, ce cran plus riche ne tient pas : on ne le
        // retentera plus.
        if (_depuisMontee < 30f)
          _plusRichePermis = Mathf.Max(_plusRichePermis, Niveau + 1);

        Niveau++;
        Appliquer();
        _depuis = 0f;
        return;
      }

      // Retombée vers un cran plus riche : hors course, après plus de douze secondes au
      // même niveau, et seulement si le jeu a de la marge.
      if (!EnCourse && _depuis > 12f && Niveau > _plusRichePermis
          && (_moyenne < 1f / (Cible * 1.6f)
              || _coutConnu && _cout < imparti * 0.55f && _moyenne < imparti * 1.08f))
      {
        Niveau--;
        Appliquer();
        _depuis = 0f;
        _depuisMontee = 0f;
      }
    }

    private void OnDestroy()
    {
      // Awake disabled the component without a URP asset, so nothing was changed and nothing needs
      // restoring.
      if (_asset == null) return;
      _asset.renderScale = _echelle;
      _asset.shadowDistance = _distanceOmbres;
      _asset.shadowCascadeCount = _cascades;
      _asset.upscalingFilter = _filtre;
      _asset.msaaSampleCount = _msaa;
      _asset.supportsHDR = _hdr;
      if (occlusion != null) occlusion.SetActive(_occlusionActive);
    }

    public static int Niveau { get; private set; } = -1;
  }

}
