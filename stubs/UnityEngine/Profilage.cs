// Tient lieu du moteur Unity (stand-in) : ce que le moteur dit de la machine (mémoire,
// processeur, carte graphique, batterie) et ses compteurs de performance. Il n'y a pas de carte
// graphique ici ni de compteur du moteur : les compteurs ne comptent rien et rendent zéro.
using System;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum BatteryStatus { Unknown, Charging, Discharging, NotCharging, Full }

    public static class SystemInfo
    {
        public static int processorCount => Environment.ProcessorCount;
        public static string processorType => RuntimeInformation.ProcessArchitecture.ToString();
        /// <summary>La mémoire de la machine, en Mo.</summary>
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        /// <summary>Pas de carte graphique : le périphérique nul, sans mémoire.</summary>
        public static string graphicsDeviceName => "Null Device";
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static int graphicsMemorySize => 0;
        /// <summary>Batterie inconnue : -1.</summary>
        public static float batteryLevel => -1f;
        public static BatteryStatus batteryStatus => BatteryStatus.Unknown;
    }

    public struct FrameTiming
    {
        public double cpuFrameTime, gpuFrameTime;
    }

    public static class FrameTimingManager
    {
        public static void CaptureFrameTimings() { }

        /// <summary>Aucun temps mesuré par le moteur : rien n'est rendu.</summary>
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
    }
}

namespace Unity.Profiling
{
    public struct ProfilerCategory
    {
        readonly string _nom;
        ProfilerCategory(string nom) { _nom = nom; }
        public static ProfilerCategory Memory => new ProfilerCategory("Memory");
        public static ProfilerCategory Render => new ProfilerCategory("Render");
    }

    /// <summary>Un compteur du moteur : il ne compte rien ici et rend zéro.</summary>
    public struct ProfilerRecorder : IDisposable
    {
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName) => new ProfilerRecorder { Valid = true };
        public bool Valid { get; private set; }
        public long LastValue => 0;
        public void Dispose() => Valid = false;
    }
}
