/*
 * Reads a list of mesh files on a background task and shows them in a 3D viewport, one group per
 * file, with an orbit camera and a list of groups that each have a visibility toggle and an
 * opacity slider. The Loaded handler starts the load with a cancellation source of its own, which
 * Unloaded cancels, and hands the results to ApplyLoadedModels on the UI thread. ApplyLoadedModels
 * builds the groups and sets one shared centring and scale transform on _meshesGroup. Mouse
 * handlers change OrbitCameraState, and opacity changes update the groups; both are merged into
 * single Render-priority dispatcher calls. ApplyGroupState is the only code that adds models to
 * _meshesGroup or removes them, and it also sets their brush opacity.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using TalneRo.Core.Stl;

namespace TalneRo.App;

public partial class Stl3DPreviewControl : UserControl
{
    /// <summary>
    /// At or below this opacity a group counts as hidden: ApplyGroupState takes its models out of
    /// the scene instead of drawing them almost fully transparent.
    /// </summary>
    private const double InvisibleOpacityThreshold = 0.01;
    /// <summary>
    /// Set when a drag begins and updated on each move, so each MouseMove applies only the change
    /// since the previous event.
    /// </summary>
    private Point _lastMousePosition;
    /// <summary>
    /// None when idle. BeginInteraction refuses to start a second mode until this is back to None,
    /// so rotating and panning never run together.
    /// </summary>
    private PreviewInteractionMode _interactionMode;
    private readonly IReadOnlyList<string> _modelFilePaths;
    /// <summary>
    /// Its children are the models drawn right now. The transform on the group as a whole centres
    /// and scales every model at once.
    /// </summary>
    private readonly Model3DGroup _meshesGroup = new Model3DGroup();
    /// <summary>
    /// Bound to the list of groups; it holds them in display order once a load has been applied.
    /// </summary>
    private readonly ObservableCollection<PreviewArchGroup> _modelGroups = new ObservableCollection<PreviewArchGroup>();
    private readonly List<MeshLoadResult> _loadedMeshResults = new List<MeshLoadResult>();
    private readonly OrbitCameraState _cameraState = new OrbitCameraState();
    /// <summary>
    /// Replaced only after it has been cancelled. Each load keeps the source that was current when
    /// it started.
    /// </summary>
    private CancellationTokenSource _loadCancellationTokenSource = new CancellationTokenSource();
    /// <summary>
    /// A set, so a group whose slider moves many times before the batched callback runs is applied
    /// only once.
    /// </summary>
    private readonly HashSet<PreviewArchGroup> _pendingGroupStateUpdates = new HashSet<PreviewArchGroup>();
    private bool _loadStarted;
    /// <summary>
    /// True while a camera refresh is queued, so a burst of mouse moves queues only one.
    /// </summary>
    private bool _cameraUpdatePending;
    private bool _groupStateUpdatePending;

    public Stl3DPreviewControl(IReadOnlyList<string> modelFilePaths, bool isDarkTheme)
    {
        InitializeComponent();
        // ToArray makes a new array, so later changes to the caller's list do not change which
        // files are loaded.
        _modelFilePaths = modelFilePaths.ToArray();

        var viewportBackground = isDarkTheme ? BrushFromHex("#151515") : BrushFromHex("#E7EBF2");
        var secondaryText = isDarkTheme ? BrushFromHex("#B0B0B0") : BrushFromHex("#627086");

        RootGrid.Background = Brushes.Transparent;
        ViewportHost.Background = viewportBackground;
        EmptyStateTextBlock.Foreground = secondaryText;
        LoadingTextBlock.Foreground = secondaryText;
        Foreground = secondaryText;
        MeshesVisual.Content = _meshesGroup;
        ArchesItemsControl.ItemsSource = _modelGroups;
        EmptyStateTextBlock.Visibility = Visibility.Collapsed;
        // The loading panel shows until the load ends; the empty message stays hidden until it is
        // known whether any model loaded.
        LoadingStatePanel.Visibility = Visibility.Visible;
        // The camera is placed before any model exists, so the viewport has a valid view from the
        // start.
        ResetView();

        Loaded += Stl3DPreviewControl_Loaded;
        Unloaded += Stl3DPreviewControl_Unloaded;
    }

    private async void Stl3DPreviewControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again when the control is re-attached to the tree. The load starts once,
        // and again only when an unload cancelled it before its models were shown.
        if (_loadStarted && (!_loadCancellationTokenSource.IsCancellationRequested || LoadingStatePanel.Visibility != Visibility.Visible))
        {
            return;
        }

        // An unload cancelled the last source, so a fresh one lets this reload run and be
        // cancelled separately.
        if (_loadCancellationTokenSource.IsCancellationRequested)
        {
            _loadCancellationTokenSource = new CancellationTokenSource();
        }

        _loadStarted = true;
        // Each load keeps its own source, so a cancelled earlier load never touches the scene.
        var loadCancellationTokenSource = _loadCancellationTokenSource;
        var loadFailed = false;

        try
        {
            // Files are read off the UI thread. The same token is checked before each file, so a
            // cancel stops the work between files with an OperationCanceledException.
            var loadedModels = await Task.Run(
                () => LoadModelFiles(_modelFilePaths, loadCancellationTokenSource.Token),
                loadCancellationTokenSource.Token);
            // The task can finish just as an unload cancels it. Checking here keeps a detached
            // control from adding models it will not show.
            if (loadCancellationTokenSource.IsCancellationRequested)
            {
                return;
            }

            ApplyLoadedModels(loadedModels);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            EmptyStateTextBlock.Text = "Erreur de chargement des modèles : " + exception.Message;
            loadFailed = true;
        }
        finally
        {
            // When cancelled, the loading text stays as it is, because the control is already off
            // screen. An error is shown even over models that were already added.
            if (!loadCancellationTokenSource.IsCancellationRequested)
            {
                LoadingStatePanel.Visibility = Visibility.Collapsed;
                // Because LoadModelFiles skips files that fail to load, the empty message also
                // shows when every file failed and no group was made.
                EmptyStateTextBlock.Visibility = loadFailed || _modelGroups.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }

    private void Stl3DPreviewControl_Unloaded(object sender, RoutedEventArgs e)
    {
        // The Loaded handler reads this flag to decide whether a load has to start again.
        _loadCancellationTokenSource.Cancel();
    }

    /// <summary>
    /// One group per file, sorted by side and scan kind, each drawn in its file's own colour or
    /// the fallback colour. The scene is then centred and scaled on all models together.
    /// </summary>
    private void ApplyLoadedModels(IReadOnlyList<LoadedPreviewModel> loadedModels)
    {
        var bounds = Rect3D.Empty;
        var groups = new List<PreviewArchGroup>();
        foreach (var loadedModel in loadedModels)
        {
            var (side, kind) = ClassifyModelFile(loadedModel.FilePath);
            var group = new PreviewArchGroup(side, kind, Path.GetFileName(loadedModel.FilePath));
            // Not frozen: the opacity slider changes the brush.
            var brush = new SolidColorBrush(loadedModel.LoadResult.NativeColor ?? GetFallbackColor(loadedModel.FilePath, side));
            var material = new DiffuseMaterial(brush);
            // The same material is used as BackMaterial, so faces seen from behind are drawn too.
            var model = new GeometryModel3D(loadedModel.LoadResult.Mesh, material) { BackMaterial = material };
            // One layer with base opacity 1.0, so the brush opacity ends up equal to the group's
            // slider value.
            group.Parts.Add(new PreviewModelPart(model, [new PreviewBrushLayer(brush, 1.0)]));
            groups.Add(group);
            _loadedMeshResults.Add(loadedModel.LoadResult);
            // Bounds starts as Rect3D.Empty and stays empty only when no model loaded.
            bounds.Union(loadedModel.LoadResult.Mesh.Bounds);
        }

        // With no models there is nothing to centre, and the transform is left unset.
        if (!bounds.IsEmpty)
        {
            NormalizeTransform(bounds);
        }

        // OrderBy is stable, so groups of equal rank keep file order. ApplyGroupState puts each
        // visible group's model into the scene.
        foreach (var group in groups.OrderBy(GetDisplayOrder))
        {
            _modelGroups.Add(group);
            ApplyGroupState(group);
        }

        UpdateAllModelsVisibilityButtonState();
    }

    /// <summary>
    /// Reads the jaw side and scan kind from words in the file name, in English or French, ignoring
    /// case, spaces, dashes and underscores. A name with none of them is an arch of unknown side.
    /// </summary>
    private static (JawModelSide Side, JawModelKind Kind) ClassifyModelFile(string filePath)
    {
        // Substring tests are checked in order and the first match wins. For example,
        // "Maxillaire_PreOp.ply" becomes "maxillairepreop", which gives Upper and Preoperation. A
        // name with both "bite" and "upper" is a Bite, since bite is tested first.
        var name = new string(Path.GetFileNameWithoutExtension(filePath).ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        var side = name.Contains("occlusion") || name.Contains("bite") ? JawModelSide.Bite
            : name.Contains("upper") || name.Contains("maxill") || name.Contains("haut") ? JawModelSide.Upper
            : name.Contains("lower") || name.Contains("mandib") || name.Contains("bas") ? JawModelSide.Lower
            : JawModelSide.Unknown;
        // A bite file is always of Bite kind, whatever other words its name contains.
        var kind = side == JawModelSide.Bite ? JawModelKind.Bite
            : name.Contains("scanbody") ? JawModelKind.ScanBody
            : name.Contains("scanpost") ? JawModelKind.ScanPost
            : name.Contains("preop") ? JawModelKind.Preoperation
            : name.Contains("additional") || name.Contains("complement") ? JawModelKind.Additional
            : JawModelKind.Arch;
        return (side, kind);
    }

    private static List<LoadedPreviewModel> LoadModelFiles(IReadOnlyList<string> modelFilePaths, CancellationToken cancellationToken)
    {
        var loadedModels = new List<LoadedPreviewModel>(modelFilePaths.Count);
        foreach (var modelFilePath in modelFilePaths)
        {
            // Cancellation is only seen between files, never during a single read.
            cancellationToken.ThrowIfCancellationRequested();

            // A null result means the file could not be read; it is skipped so the other files
            // still show.
            var loadResult = MeshFileLoader.TryLoad(modelFilePath);
            if (loadResult is null)
            {
                continue;
            }

            loadedModels.Add(new LoadedPreviewModel(
                modelFilePath,
                loadResult));
        }

        return loadedModels;
    }

    /// <summary>
    /// Lower values come first. Upper preop gives 0+0 = 0, upper arch gives 0+3 = 3, lower arch
    /// gives 5+3 = 8, and an unknown-side additional scan gives 10+4 = 14. Bite groups return
    /// int.MaxValue so they always sort last.
    /// </summary>
    private static int GetDisplayOrder(PreviewArchGroup group)
    {
        if (group.JawSide == JawModelSide.Bite)
        {
            return int.MaxValue;
        }

        int sideOrder = group.JawSide switch
        {
            JawModelSide.Upper => 0,
            JawModelSide.Lower => 5,
            _ => 10
        };

        int scanOrder = group.ScanKind switch
        {
            JawModelKind.Preoperation => 0,
            JawModelKind.Bite => 1,
            JawModelKind.ScanPost => 2,
            JawModelKind.ScanBody => 3,
            JawModelKind.Arch => 3,
            _ => 4
        };

        return sideOrder + scanOrder;
    }

    private static Color GetNeutralColor(JawModelSide side)
    {
        return side switch
        {
            JawModelSide.Upper => Color.FromRgb(0xF2, 0xE6, 0xD5),
            JawModelSide.Lower => Color.FromRgb(0xE9, 0xEC, 0xEF),
            JawModelSide.Bite => Color.FromRgb(0xE3, 0xD9, 0xC9),
            _ => Color.FromRgb(0xDD, 0xDD, 0xDD)
        };
    }

    private static Color GetFallbackColor(string filePath, JawModelSide side)
    {
        // Every .stl file without its own colour gets one grey; other formats get a tone that
        // depends on the side.
        return string.Equals(Path.GetExtension(filePath), ".stl", StringComparison.OrdinalIgnoreCase)
            ? Color.FromRgb(0xB8, 0xBD, 0xC3)
            : GetNeutralColor(side);
    }

    private void NormalizeTransform(Rect3D bounds)
    {
        // The bounds are first turned into clinical axes, and the centre is taken from those
        // turned bounds, because the translation is applied after the rotation.
        var clinicalAxisTransform = DentalModelOrientation.CreateClinicalAxisTransform(bounds);
        var clinicalBounds = DentalModelOrientation.TransformBounds(bounds, clinicalAxisTransform);
        var center = new Point3D(
            clinicalBounds.X + (clinicalBounds.SizeX / 2),
            clinicalBounds.Y + (clinicalBounds.SizeY / 2),
            clinicalBounds.Z + (clinicalBounds.SizeZ / 2));

        var largestDimension = Math.Max(clinicalBounds.SizeX, Math.Max(clinicalBounds.SizeY, clinicalBounds.SizeZ));
        // For example, a largest size of 70 gives a scale of 0.05, so the models span 3.5 units
        // around the origin. A zero size keeps a scale of 1 and avoids dividing by zero.
        var scale = largestDimension > 0 ? 3.5 / largestDimension : 1.0;

        // The order matters: rotate, then move the centre to the origin, then scale about the
        // origin.
        var transformGroup = new Transform3DGroup();
        transformGroup.Children.Add(new MatrixTransform3D(clinicalAxisTransform));
        transformGroup.Children.Add(new TranslateTransform3D(-center.X, -center.Y, -center.Z));
        transformGroup.Children.Add(new ScaleTransform3D(scale, scale, scale));
        transformGroup.Freeze();
        _meshesGroup.Transform = transformGroup;
    }

    private void ResetView()
    {
        _cameraState.Reset();
        UpdateCamera();
    }

    private void ResetViewButton_Click(object sender, RoutedEventArgs e)
    {
        ResetView();
    }

    /// <summary>
    /// The camera is rebuilt entirely from _cameraState and keeps no view state of its own. The
    /// position is the target plus the orbit direction times the distance.
    /// </summary>
    private void UpdateCamera()
    {
        var target = _cameraState.Target;
        var direction = _cameraState.OrbitDirection;
        var position = target + (direction * _cameraState.Distance);
        Camera.Position = ToPoint3D(position);
        Camera.LookDirection = ToVector3D(_cameraState.ForwardDirection * _cameraState.Distance);
        Camera.UpDirection = ToVector3D(_cameraState.UpDirection);
    }

    private void RequestCameraUpdate()
    {
        if (_cameraUpdatePending)
        {
            return;
        }

        _cameraUpdatePending = true;
        // At Render priority, all the state changes made before the next frame are applied in one
        // camera update.
        Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
        {
            _cameraUpdatePending = false;
            UpdateCamera();
        }));
    }

    private void Viewport_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        BeginInteraction(PreviewInteractionMode.Rotating, e);
    }

    private void Viewport_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // A left double-click resets the view and returns without starting a pan.
        if (e.ChangedButton == MouseButton.Left && e.ClickCount == 2)
        {
            ResetView();
            return;
        }

        if (e.ChangedButton != MouseButton.Middle)
        {
            return;
        }

        BeginInteraction(PreviewInteractionMode.Panning, e);
    }

    private void Viewport_MouseButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Only the button that started the current mode can end it, so releasing a different
        // button does not stop a drag.
        var shouldEndInteraction = (_interactionMode == PreviewInteractionMode.Rotating && e.ChangedButton == MouseButton.Right) ||
                                   (_interactionMode == PreviewInteractionMode.Panning && e.ChangedButton == MouseButton.Middle);

        if (!shouldEndInteraction)
        {
            return;
        }

        EndInteraction();
        e.Handled = true;
    }

    private void Viewport_LostMouseCapture(object sender, MouseEventArgs e)
    {
        // Capture can be lost for any reason, including ReleaseMouseCapture in EndInteraction.
        // Clearing the mode here makes later moves do nothing.
        _interactionMode = PreviewInteractionMode.None;
    }

    private void Viewport_MouseMove(object sender, MouseEventArgs e)
    {
        if (_interactionMode == PreviewInteractionMode.None)
        {
            return;
        }

        var currentPosition = e.GetPosition(ViewportHost);
        var previousPosition = _lastMousePosition;
        _lastMousePosition = currentPosition;

        if (_interactionMode == PreviewInteractionMode.Rotating)
        {
            var screenDelta = currentPosition - previousPosition;
            // The viewport size is passed so the rotation can be scaled to the drawn area.
            _cameraState.RotateScreenAxes(
                new System.Numerics.Vector2((float)screenDelta.X, (float)screenDelta.Y),
                new System.Numerics.Vector2((float)ViewportHost.ActualWidth, (float)ViewportHost.ActualHeight));
            RequestCameraUpdate();
            return;
        }

        var delta = currentPosition - previousPosition;
        // The height and field of view are passed so the pan can be measured in screen space.
        _cameraState.PanScreenSpace(
            new System.Numerics.Vector2((float)delta.X, (float)delta.Y),
            viewportHeight: (float)ViewportHost.ActualHeight,
            fieldOfViewDegrees: (float)Camera.FieldOfView);
        RequestCameraUpdate();
    }

    private void Viewport_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        // A positive delta passes 0.88 and a negative one passes 1.12. Zoom is told to keep the
        // distance between 0.5 and 40.
        float zoomFactor = e.Delta > 0 ? 0.88f : 1.12f;
        _cameraState.Zoom(zoomFactor, minimumDistance: 0.5f, maximumDistance: 40f);
        RequestCameraUpdate();
        // Marked handled so the wheel event does not go on to other handlers.
        e.Handled = true;
    }

    private void ArchVisibilityToggle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is PreviewArchGroup group)
        {
            // Unlike the slider, the toggle is applied at once rather than batched.
            group.IsVisible = !group.IsVisible;
            ApplyGroupState(group);
            UpdateAllModelsVisibilityButtonState();
        }
    }

    private void AllModelsVisibilityButton_Click(object sender, RoutedEventArgs e)
    {
        if (_modelGroups.Count == 0)
        {
            return;
        }

        // If every group is hidden, all groups except bite groups are shown; otherwise all are
        // hidden. For example, with three groups and one visible, a click hides all three, and the
        // next click shows the two that are not bites.
        var shouldShowAll = _modelGroups.All(group => !group.IsVisible);
        foreach (var group in _modelGroups)
        {
            group.IsVisible = shouldShowAll && group.JawSide != JawModelSide.Bite;
            ApplyGroupState(group);
        }

        UpdateAllModelsVisibilityButtonState();
    }

    private void UpdateAllModelsVisibilityButtonState()
    {
        var hasGroups = _modelGroups.Count > 0;
        // The button restores the initial view only when nothing is visible; in every other case
        // it hides everything.
        var isShowAllToggle = hasGroups && _modelGroups.All(group => !group.IsVisible);

        AllModelsVisibilityButton.IsEnabled = hasGroups;
        AllModelsVisibilityButton.ToolTip = isShowAllToggle
            ? "Restaurer l'affichage initial"
            : "Masquer tous les modèles";
        AllModelsVisibilitySlash.Visibility = isShowAllToggle ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ModelsScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer scrollViewer)
        {
            return;
        }

        if (scrollViewer.ScrollableHeight > 0)
        {
            // The list scrolls 48 pixels per wheel event and is clamped to its range.
            var newOffset = scrollViewer.VerticalOffset + (e.Delta > 0 ? -48 : 48);
            scrollViewer.ScrollToVerticalOffset(Math.Clamp(newOffset, 0, scrollViewer.ScrollableHeight));
        }

        // Marked handled even when nothing can scroll, so the wheel over the list never reaches
        // handlers further along its route.
        e.Handled = true;
    }

    private void ArchOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (sender is Slider slider && slider.Tag is PreviewArchGroup group)
        {
            // The value is stored at once, but the brush and scene update waits for the batched
            // callback.
            group.Opacity = e.NewValue;
            RequestGroupStateUpdate(group);
        }
    }

    private void RequestGroupStateUpdate(PreviewArchGroup group)
    {
        _pendingGroupStateUpdates.Add(group);
        if (_groupStateUpdatePending)
        {
            return;
        }

        _groupStateUpdatePending = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
        {
            _groupStateUpdatePending = false;
            // The set is copied and then cleared, so the callback works on a fixed list and the
            // next request starts a new batch.
            var pendingGroups = _pendingGroupStateUpdates.ToArray();
            _pendingGroupStateUpdates.Clear();
            foreach (var pendingGroup in pendingGroups)
            {
                ApplyGroupState(pendingGroup);
            }
        }));
    }

    private void ApplyGroupState(PreviewArchGroup group)
    {
        // For example, a slider at 0.5 with a base opacity of 1.0 sets the brush to 0.5. At 0.005
        // the brush is still set, but the model is taken out of the scene.
        var opacity = Math.Clamp(group.Opacity, 0, 1);
        var shouldRender = group.IsVisible && opacity > InvisibleOpacityThreshold;

        foreach (var part in group.Parts)
        {
            foreach (var layer in part.OpacityLayers)
            {
                layer.Brush.Opacity = layer.BaseOpacity * opacity;
            }

            // Checking Contains first keeps a model from being added twice or removed when it is
            // not there.
            var alreadyPresent = _meshesGroup.Children.Contains(part.Model);
            if (shouldRender && !alreadyPresent)
            {
                _meshesGroup.Children.Add(part.Model);
            }
            else if (!shouldRender && alreadyPresent)
            {
                _meshesGroup.Children.Remove(part.Model);
            }
        }
    }

    private static SolidColorBrush BrushFromHex(string hex)
    {
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    }

    private void BeginInteraction(
        PreviewInteractionMode interactionMode,
        MouseButtonEventArgs e)
    {
        // A drag that is already running keeps going; a second button press does not replace its
        // mode.
        if (_interactionMode != PreviewInteractionMode.None)
        {
            return;
        }

        // If the viewport cannot take the mouse capture, no mode starts, so moves outside it are
        // never followed half-way.
        if (!ViewportHost.CaptureMouse())
        {
            return;
        }

        _interactionMode = interactionMode;
        _lastMousePosition = e.GetPosition(ViewportHost);
        e.Handled = true;
    }

    private void EndInteraction()
    {
        _interactionMode = PreviewInteractionMode.None;
        // Releasing capture raises LostMouseCapture, which sets the mode to None as well.
        if (ViewportHost.IsMouseCaptured)
        {
            ViewportHost.ReleaseMouseCapture();
        }
    }

    private static Point3D ToPoint3D(System.Numerics.Vector3 vector)
    {
        return new Point3D(vector.X, vector.Y, vector.Z);
    }

    private static Vector3D ToVector3D(System.Numerics.Vector3 vector)
    {
        return new Vector3D(vector.X, vector.Y, vector.Z);
    }
}

/// <summary>
/// Pairs one drawn model with the brush layers whose opacity ApplyGroupState scales by the group's
/// slider value.
/// </summary>
internal sealed class PreviewModelPart
{
    public PreviewModelPart(
        GeometryModel3D model,
        IReadOnlyList<PreviewBrushLayer> opacityLayers)
    {
        Model = model;
        OpacityLayers = opacityLayers;
    }

    public GeometryModel3D Model { get; }

    public IReadOnlyList<PreviewBrushLayer> OpacityLayers { get; }
}
