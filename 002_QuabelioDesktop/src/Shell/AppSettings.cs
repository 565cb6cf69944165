namespace Quabelio.Desktop.Shell;

using System.Text.Json;
using Quabelio.Engines.Workspace;

/// <summary>
/// What Quabelio itself remembers between runs: where it opens, the panel, the window.
/// </summary>
/// <remarks>
/// Kept through <see cref="DefaultSettings"/> under a single key.
/// </remarks>
public sealed record AppSettings
{
   /// <summary>Whether the sidebar is docked or hidden behind an icon.</summary>
   public SidebarMode Sidebar { get; init; }

   /// <summary>What a fresh launch opens to.</summary>
   public StartScreen Start { get; init; }

   /// <summary>Whether the interface animates.</summary>
   public bool Animations { get; init; } = true;

   /// <summary>The screen that was open last.</summary>
   public string LastScreen { get; init; } = "Home";

   /// <summary>
   /// Where the window was and how large it was.
   /// </summary>
   public Quabelio.Engines.Workspace.WindowSpot Window { get; init; }

   /// <summary>Where Quabelio left off, or a fresh one on the first launch.</summary>
   public static AppSettings Load() =>
      DefaultSettings.Load<AppSettings>("app") ?? new AppSettings();

   /// <summary>Keeps this for the next launch.</summary>
   public void Save() => DefaultSettings.Save("app", this);
}
