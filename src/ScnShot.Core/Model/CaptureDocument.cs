/*
 * Holds one capture's base bitmap, its z-ordered annotation list, the current selection and the
 * beautify settings, and raises Changed after each state change. Later annotations draw on top, so
 * HitTest walks the list backwards to return the topmost match. Every bitmap ever used as Image
 * stays in an owned set and is disposed only when the document is disposed.
 */
using SkiaSharp;

namespace ScnShot.Core.Model;

/// <summary>
/// 用户当前正在编辑的截图项目（内存级）。
/// 持有底图与有序的标注列表，是 Undo/Redo 的数据载体（快照型命令）。
/// </summary>
public sealed class CaptureDocument : IDisposable
{
    private readonly List<Annotation> _annotations = [];
    /// <summary>
    /// A set, so a bitmap assigned more than once is still disposed only once.
    /// </summary>
    private readonly HashSet<SKBitmap> _ownedBitmaps = [];
    private Annotation? _selectedAnnotation;
    private BeautifySettings _beautify = BeautifySettings.None;
    private bool _disposed;

    public CaptureDocument(SKBitmap image)
    {
        ArgumentNullException.ThrowIfNull(image);
        Image = image;
        _ownedBitmaps.Add(image);
    }

    public SKBitmap Image { get; private set; }

    public int Width => Image.Width;
    public int Height => Image.Height;

    public IReadOnlyList<Annotation> Annotations => _annotations;

    public Annotation? SelectedAnnotation
    {
        get => _selectedAnnotation;
        set
        {
            if (!ReferenceEquals(_selectedAnnotation, value))
            {
                _selectedAnnotation = value;
                NotifyChanged();
            }
        }
    }

    public BeautifySettings Beautify
    {
        get => _beautify;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // Records compare by value, so assigning equal settings raises no event.
            if (!Equals(_beautify, value))
            {
                _beautify = value;
                NotifyChanged();
            }
        }
    }

    public event EventHandler? Changed;

    public void AddAnnotation(Annotation annotation)
    {
        ArgumentNullException.ThrowIfNull(annotation);
        _annotations.Add(annotation);
        // Selects the new annotation through the field rather than the setter, so only one Changed
        // event fires.
        _selectedAnnotation = annotation;
        NotifyChanged();
    }

    public void InsertAnnotation(int index, Annotation annotation)
    {
        ArgumentNullException.ThrowIfNull(annotation);
        // An out-of-range index is clamped rather than thrown on. For example, -3 inserts at the
        // front, and Count + 5 appends.
        int safeIndex = Math.Clamp(index, 0, _annotations.Count);
        _annotations.Insert(safeIndex, annotation);
        _selectedAnnotation = annotation;
        NotifyChanged();
    }

    /// <summary>
    /// Returns the former index, or -1 with no event when the annotation is not in the list. The
    /// index can later be passed back to InsertAnnotation.
    /// </summary>
    public int RemoveAnnotation(Annotation annotation)
    {
        ArgumentNullException.ThrowIfNull(annotation);
        int index = _annotations.IndexOf(annotation);
        if (index >= 0)
        {
            _annotations.RemoveAt(index);
            if (ReferenceEquals(_selectedAnnotation, annotation))
                _selectedAnnotation = null;
            NotifyChanged();
        }

        return index;
    }

    public Annotation? HitTest(SKPoint imagePoint, float tolerance = 6f)
    {
        for (int i = _annotations.Count - 1; i >= 0; i--)
        {
            var annotation = _annotations[i];
            if (annotation.HitTest(imagePoint, tolerance))
                return annotation;
        }

        return null;
    }

    /// <summary>
    /// 替换底图（裁剪/缩放）。旧底图不立即释放（撤销栈可能引用），
    /// 由文档在关闭时统一释放。所有标注按偏移量整体平移。
    /// </summary>
    public void ApplyImageReplacement(SKBitmap nextImage, SKPoint annotationOffset)
    {
        ArgumentNullException.ThrowIfNull(nextImage);
        _ownedBitmaps.Add(nextImage);
        Image = nextImage;

        foreach (var annotation in _annotations)
            annotation.Offset(annotationOffset);

        NotifyChanged();
    }

    public void NotifyChanged() => Changed?.Invoke(this, EventArgs.Empty);

    public void Dispose()
    {
        // Guards against disposing the owned bitmaps twice.
        if (_disposed)
            return;
        _disposed = true;

        foreach (var bitmap in _ownedBitmaps)
            bitmap.Dispose();
        _ownedBitmaps.Clear();
    }
}
