/*
 * Converts in-memory annotations to one flat record shape and back, and wraps them with capture
 * metadata as compact JSON text. ToDtos sends each annotation through a type switch and drops
 * kinds the switch does not list. FromDtos reverses this by the Type string, filling missing
 * coordinates with zero and a missing stroke width with a fixed default. Callers put the converted
 * list into a metadata record and serialize it; on load they deserialize it and pass its
 * Annotations to FromDtos. Optional fields stay null, so they are left out of the JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ScnShot.Core.Model;
using SkiaSharp;

namespace ScnShot.Core.History;

/// <summary>
/// Сериализация аннотаций и метаданных снимка в JSON для сохранения в историю.
/// </summary>
public static class AnnotationSerializer
{
    /// <summary>
    /// Metadata stored for one capture; Annotations starts as an empty list, so a freshly built
    /// record serializes it as [] rather than null.
    /// </summary>
    public sealed class CaptureMetadataDto
    {
        public string Id { get; set; } = string.Empty;
        public DateTimeOffset CapturedAt { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public List<AnnotationDto> Annotations { get; set; } = new();
    }

    /// <summary>
    /// One record shape for every annotation kind: Type selects the kind, only the fields that kind
    /// uses are set, and the rest stay null and are omitted from the JSON.
    /// </summary>
    public sealed class AnnotationDto
    {
        public string Type { get; set; } = string.Empty;
        /// <summary>
        /// Packed 32-bit value cast from SKColor; FromDto rebuilds it with new SKColor(uint).
        /// </summary>
        public uint Color { get; set; }
        public float StrokeWidth { get; set; }

        /// <summary>
        /// Meaning depends on Type: start and end points for Arrow and Line, Left/Top/Right/Bottom
        /// for the rectangle-based kinds, and only X1/Y1 as a single point for Step and Text.
        /// </summary>
        public float? X1 { get; set; }
        public float? Y1 { get; set; }
        public float? X2 { get; set; }
        public float? Y2 { get; set; }

        // Контрольная точка (для Arrow и Line)
        public float? CX { get; set; }
        public float? CY { get; set; }

        public string? Text { get; set; }
        public float? FontSize { get; set; }
        public string? FontFamily { get; set; }
        public uint? TextColor { get; set; }

        public int? StepNumber { get; set; }

        // Для Freehand — плоский массив [x0,y0,x1,y1,...].
        public List<float>? Points { get; set; }

        /// <summary>
        /// These flags and kind names are written only when true or non-default, so default values
        /// add nothing to the JSON.
        /// </summary>
        public bool? IsFilled { get; set; }
        public string? ShapeKind { get; set; }
        public string? DashStyle { get; set; }
        public string? ArrowKind { get; set; }
        public bool? IsMarker { get; set; }
    }

    /// <summary>
    /// WhenWritingNull omits every null property; on read, absent properties keep the defaults
    /// declared on the DTOs.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static string SerializeMetadata(CaptureMetadataDto metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        return JsonSerializer.Serialize(metadata, JsonOptions);
    }

    /// <summary>
    /// Blank or whitespace input returns null instead of reaching the deserializer; the JSON
    /// literal null also yields null.
    /// </summary>
    public static CaptureMetadataDto? DeserializeMetadata(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        return JsonSerializer.Deserialize<CaptureMetadataDto>(json, JsonOptions);
    }

    public static List<AnnotationDto> ToDtos(IReadOnlyList<Annotation> annotations)
    {
        ArgumentNullException.ThrowIfNull(annotations);
        // Capacity is preset to the input count, but the result can be shorter when ToDto skips an
        // unknown kind.
        var result = new List<AnnotationDto>(annotations.Count);
        foreach (var ann in annotations)
        {
            var dto = ToDto(ann);
            if (dto is not null)
                result.Add(dto);
        }
        return result;
    }

    public static List<Annotation> FromDtos(IEnumerable<AnnotationDto> dtos)
    {
        var result = new List<Annotation>();
        // Unlike ToDtos, a null input gives an empty list rather than an exception.
        if (dtos is null)
            return result;
        foreach (var dto in dtos)
        {
            var ann = FromDto(dto);
            if (ann is not null)
                result.Add(ann);
        }
        return result;
    }

    /// <summary>
    /// The first matching arm wins, so the order of the arms decides which Type is written if one
    /// listed type derives from another. Unmatched kinds return null and are skipped.
    /// </summary>
    private static AnnotationDto? ToDto(Annotation ann)
    {
        // Color and stroke width are read once for every arm; dash styles and arrow kinds are
        // written only when non-default, and FromDto falls back to the default when they are
        // absent.
        uint colorRaw = (uint)ann.Style.Color;
        float strokeWidth = ann.Style.StrokeWidth;

        return ann switch
        {
            ArrowAnnotation a => new AnnotationDto
            {
                Type = "Arrow",
                Color = colorRaw,
                StrokeWidth = strokeWidth,
                DashStyle = a.Style.DashStyle == default ? null : a.Style.DashStyle.ToString(),
                ArrowKind = a.Kind == default ? null : a.Kind.ToString(),
                X1 = a.Start.X, Y1 = a.Start.Y,
                X2 = a.End.X, Y2 = a.End.Y,
                CX = a.ControlPoint?.X, CY = a.ControlPoint?.Y
            },

            LineAnnotation l => new AnnotationDto
            {
                Type = "Line",
                Color = colorRaw,
                StrokeWidth = strokeWidth,
                DashStyle = l.Style.DashStyle == default ? null : l.Style.DashStyle.ToString(),
                X1 = l.Start.X, Y1 = l.Start.Y,
                X2 = l.End.X, Y2 = l.End.Y,
                CX = l.ControlPoint?.X, CY = l.ControlPoint?.Y
            },

            RectangleAnnotation r => new AnnotationDto
            {
                Type = "Rectangle",
                Color = colorRaw,
                StrokeWidth = strokeWidth,
                IsFilled = r.Style.IsFilled ? true : null,
                X1 = r.Rect.Left, Y1 = r.Rect.Top,
                X2 = r.Rect.Right, Y2 = r.Rect.Bottom
            },

            EllipseAnnotation e => new AnnotationDto
            {
                Type = "Ellipse",
                Color = colorRaw,
                StrokeWidth = strokeWidth,
                IsFilled = e.Style.IsFilled ? true : null,
                X1 = e.Rect.Left, Y1 = e.Rect.Top,
                X2 = e.Rect.Right, Y2 = e.Rect.Bottom
            },

            ShapeAnnotation s => new AnnotationDto
            {
                Type = "Shape",
                ShapeKind = s.Kind.ToString(),
                Color = colorRaw,
                StrokeWidth = strokeWidth,
                IsFilled = s.Style.IsFilled ? true : null,
                X1 = s.Rect.Left, Y1 = s.Rect.Top,
                X2 = s.Rect.Right, Y2 = s.Rect.Bottom,
                Text = string.IsNullOrEmpty(s.Text) ? null : s.Text,
                FontSize = s.SupportsText ? s.FontSize : null,
                TextColor = s.TextColor.HasValue ? (uint)s.TextColor.Value : null
            },

            HighlightAnnotation h => new AnnotationDto
            {
                Type = "Highlight",
                Color = colorRaw,
                StrokeWidth = strokeWidth,
                X1 = h.Rect.Left, Y1 = h.Rect.Top,
                X2 = h.Rect.Right, Y2 = h.Rect.Bottom
            },

            BlurAnnotation b => new AnnotationDto
            {
                Type = "Blur",
                Color = colorRaw,
                StrokeWidth = strokeWidth,
                X1 = b.Rect.Left, Y1 = b.Rect.Top,
                X2 = b.Rect.Right, Y2 = b.Rect.Bottom
            },

            StepAnnotation s => new AnnotationDto
            {
                Type = "Step",
                Color = colorRaw,
                StrokeWidth = strokeWidth,
                X1 = s.Center.X, Y1 = s.Center.Y,
                StepNumber = s.Number
            },

            TextAnnotation t => new AnnotationDto
            {
                Type = "Text",
                Color = colorRaw,
                StrokeWidth = strokeWidth,
                X1 = t.Position.X, Y1 = t.Position.Y,
                Text = t.Text,
                FontSize = t.FontSize,
                FontFamily = t.FontFamily
            },

            FreehandAnnotation f => new AnnotationDto
            {
                Type = "Freehand",
                Color = colorRaw,
                StrokeWidth = strokeWidth,
                DashStyle = !f.IsMarker && f.Style.DashStyle != default ? f.Style.DashStyle.ToString() : null,
                IsMarker = f.IsMarker ? true : null,
                Points = FlattenPoints(f.Points)
            },

            _ => null
        };
    }

    private static Annotation? FromDto(AnnotationDto dto)
    {
        // TryParse fails on a null or unknown name, so a missing DashStyle becomes the default
        // dash style.
        var dashStyle = Enum.TryParse<StrokeDashStyle>(dto.DashStyle, out var parsedDash) ? parsedDash : default;
        var color = new SKColor(dto.Color);
        // A missing or non-positive width falls back to 4; for example, 0 becomes 4, while 2.5 is
        // kept.
        float w = dto.StrokeWidth > 0 ? dto.StrokeWidth : 4f;
        // Every kind gets the same rebuilt style; IsFilled is absent when false, so it reads back
        // as false.
        var style = new StrokeStyle(color, w, 20f, dto.IsFilled ?? false, dashStyle);

        // Matching is exact and case-sensitive against the strings ToDto writes; any other Type
        // returns null, and FromDtos drops it. A Step with no StepNumber is numbered 1, and a
        // control point is restored only when both CX and CY are present.
        return dto.Type switch
        {
            "Arrow" => new ArrowAnnotation(
                new SKPoint(dto.X1 ?? 0, dto.Y1 ?? 0),
                new SKPoint(dto.X2 ?? 0, dto.Y2 ?? 0),
                style,
                dto.CX is not null && dto.CY is not null
                    ? new SKPoint(dto.CX.Value, dto.CY.Value)
                    : null,
                Enum.TryParse<ArrowKind>(dto.ArrowKind, out var arrowKind) ? arrowKind : default),

            "Line" => new LineAnnotation(
                new SKPoint(dto.X1 ?? 0, dto.Y1 ?? 0),
                new SKPoint(dto.X2 ?? 0, dto.Y2 ?? 0),
                style,
                dto.CX is not null && dto.CY is not null
                    ? new SKPoint(dto.CX.Value, dto.CY.Value)
                    : null),

            "Rectangle" => new RectangleAnnotation(
                new SKRect(dto.X1 ?? 0, dto.Y1 ?? 0, dto.X2 ?? 0, dto.Y2 ?? 0),
                style),

            "Ellipse" => new EllipseAnnotation(
                new SKRect(dto.X1 ?? 0, dto.Y1 ?? 0, dto.X2 ?? 0, dto.Y2 ?? 0),
                style),

            "Shape" => new ShapeAnnotation(
                Enum.TryParse<ShapeKind>(dto.ShapeKind, out var shapeKind) ? shapeKind : default,
                new SKRect(dto.X1 ?? 0, dto.Y1 ?? 0, dto.X2 ?? 0, dto.Y2 ?? 0),
                style,
                dto.Text,
                dto.FontSize,
                dto.TextColor.HasValue ? new SKColor(dto.TextColor.Value) : null),

            "Highlight" => new HighlightAnnotation(
                new SKRect(dto.X1 ?? 0, dto.Y1 ?? 0, dto.X2 ?? 0, dto.Y2 ?? 0),
                style),

            "Blur" => new BlurAnnotation(
                new SKRect(dto.X1 ?? 0, dto.Y1 ?? 0, dto.X2 ?? 0, dto.Y2 ?? 0),
                style),

            "Step" => new StepAnnotation(
                new SKPoint(dto.X1 ?? 0, dto.Y1 ?? 0),
                dto.StepNumber ?? 1,
                style),

            "Text" => new TextAnnotation(
                new SKPoint(dto.X1 ?? 0, dto.Y1 ?? 0),
                dto.Text ?? string.Empty,
                style,
                dto.FontSize,
                dto.FontFamily ?? TextAnnotation.DefaultFontFamily),

            "Freehand" => new FreehandAnnotation(UnflattenPoints(dto.Points), style, dto.IsMarker ?? false),

            _ => null
        };
    }

    /// <summary>
    /// Points are stored as X then Y; for example, (1,2),(3,4) becomes [1,2,3,4].
    /// </summary>
    private static List<float> FlattenPoints(IReadOnlyList<SKPoint> points)
    {
        var raw = new List<float>(points.Count * 2);
        foreach (var p in points)
        {
            raw.Add(p.X);
            raw.Add(p.Y);
        }
        return raw;
    }

    private static List<SKPoint> UnflattenPoints(List<float>? raw)
    {
        var result = new List<SKPoint>();
        if (raw is null)
            return result;
        // Reads the values in pairs, so an odd trailing value is dropped; for example, [1,2,3]
        // yields the single point (1,2).
        for (int i = 0; i + 1 < raw.Count; i += 2)
            result.Add(new SKPoint(raw[i], raw[i + 1]));
        return result;
    }
}
