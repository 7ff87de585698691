/*
 * Window that shows a title, plus an optional subtitle, and hosts a 3D preview control built from
 * the given model paths.
 */
using System.Windows;

namespace TalneRo.App;

/// <summary>
/// Fenêtre d’aperçu 3D de plusieurs modèles.
/// </summary>
public partial class Stl3DPreviewWindow : Window
{
    public Stl3DPreviewWindow(
        string title,
        string subtitle,
        IReadOnlyList<string> modelFilePaths,
        bool isDarkTheme)
    {
        // Must run first, because PreviewHost is created by the XAML loaded here.
        InitializeComponent();

        Title = string.IsNullOrWhiteSpace(subtitle)
            ? title
            : $"{title} — {subtitle}";
        PreviewHost.Content = new Stl3DPreviewControl(modelFilePaths, isDarkTheme);
    }
}
