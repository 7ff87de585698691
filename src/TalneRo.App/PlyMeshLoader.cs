/*
 * Turns a PLY file into a WPF MeshGeometry3D. TryLoad finds the end of the header in the raw
 * bytes, parses the format, elements and properties, then hands the body to an ASCII parser or a
 * little-endian binary parser. Both parsers fill shared lists of positions, per-vertex colors and
 * fan-triangulated faces, plus a running color sum. When red, green and blue properties and faces
 * exist, the triangles are unwelded and colored through an atlas bitmap with one pixel per face.
 * Otherwise the shared vertices are returned without a texture. Any exception during loading
 * produces null.
 */
using System.Globalization;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace TalneRo.App;

internal static class PlyMeshLoader
{
    /// <summary>
    /// Returns null when end_header is missing or the format is unrecognized. It also returns null
    /// when there is no vertex element or its count is zero, when x, y or z is absent, when no
    /// position is parsed, or when any step throws. A bad element count in int.Parse is one such
    /// case.
    /// </summary>
    public static MeshLoadResult? TryLoad(string filePath)
    {
        try
        {
            var bytes = File.ReadAllBytes(filePath);
            var headerEndIndex = FindHeaderEnd(bytes);
            if (headerEndIndex < 0)
            {
                return null;
            }

            // Only the bytes before the body offset are decoded, so the header text ends with the
            // end_header line.
            var headerText = Encoding.ASCII.GetString(bytes, 0, headerEndIndex);
            var isAscii = false;
            var isBinary = false;
            var elements = new List<PlyElement>();
            PlyElement? currentElement = null;

            foreach (var rawLine in headerText.Split('\n'))
            {
                // Trimming the CR lets headers written with CRLF line ends match the prefixes
                // below.
                var line = rawLine.Trim('\r', '\n', ' ');
                if (line.StartsWith("format ", StringComparison.OrdinalIgnoreCase))
                {
                    // A big-endian format line contains neither word, so both flags stay false and
                    // the file is rejected below.
                    isAscii = line.Contains("ascii", StringComparison.OrdinalIgnoreCase);
                    isBinary = line.Contains("binary_little_endian", StringComparison.OrdinalIgnoreCase);
                    continue;
                }

                if (line.StartsWith("element ", StringComparison.OrdinalIgnoreCase))
                {
                    // Element lines read as "element name count". The count is parsed strictly, so
                    // a non-numeric count throws into the catch.
                    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 3)
                    {
                        currentElement = new PlyElement
                        {
                            Name = parts[1],
                            Count = int.Parse(parts[2], CultureInfo.InvariantCulture),
                        };
                        elements.Add(currentElement);
                    }

                    continue;
                }

                // Property lines before any element are ignored. Properties are kept in
                // declaration order, which is both the ASCII token column and the order binary
                // offsets are summed in.
                if (line.StartsWith("property ", StringComparison.OrdinalIgnoreCase) && currentElement is not null)
                {
                    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // The list form reads as "property list countType itemType name", so it needs
                    // five tokens.
                    if (parts.Length >= 3 && string.Equals(parts[1], "list", StringComparison.OrdinalIgnoreCase) && parts.Length >= 5)
                    {
                        currentElement.Properties.Add(new PlyProperty
                        {
                            Type = "list",
                            Name = parts[4],
                            IsList = true,
                            CountType = parts[2],
                            ListItemType = parts[3],
                        });

                        continue;
                    }

                    if (parts.Length >= 3)
                    {
                        currentElement.Properties.Add(new PlyProperty
                        {
                            Type = parts[1],
                            Name = parts[2],
                        });
                    }
                }
            }

            if (!isAscii && !isBinary)
            {
                return null;
            }

            // These name matches are case-sensitive, unlike the color lookups. Only the first
            // element of each name is used. Both body parsers expect face records to follow the
            // vertex records directly.
            var vertexElement = elements.FirstOrDefault(e => e.Name == "vertex");
            var faceElement = elements.FirstOrDefault(e => e.Name == "face");
            if (vertexElement is null || vertexElement.Count == 0)
            {
                return null;
            }

            var xIndex = vertexElement.Properties.FindIndex(p => p.Name == "x");
            var yIndex = vertexElement.Properties.FindIndex(p => p.Name == "y");
            var zIndex = vertexElement.Properties.FindIndex(p => p.Name == "z");
            if (xIndex < 0 || yIndex < 0 || zIndex < 0)
            {
                return null;
            }

            // All three channels must resolve for any color to be read.
            var redIndex = FindColorPropertyIndex(vertexElement, "red", "r", "diffuse_red");
            var greenIndex = FindColorPropertyIndex(vertexElement, "green", "g", "diffuse_green");
            var blueIndex = FindColorPropertyIndex(vertexElement, "blue", "b", "diffuse_blue");
            var hasVertexColors = redIndex >= 0 && greenIndex >= 0 && blueIndex >= 0;

            var rawPositions = new List<Point3D>(vertexElement.Count);
            // rawColors is null without color properties, and triangles is null without a face
            // element. Both parsers treat null as "skip this part".
            var rawColors = hasVertexColors ? new List<Color>(vertexElement.Count) : null;
            var colorAccumulator = new ColorAccumulator();
            var triangles = faceElement is null ? null : new List<(int, int, int)>();

            if (isAscii)
            {
                ParseAsciiBody(bytes, headerEndIndex, vertexElement, faceElement, xIndex, yIndex, zIndex, redIndex, greenIndex, blueIndex, rawPositions, rawColors, colorAccumulator, triangles);
            }
            else
            {
                ParseBinaryBody(bytes, headerEndIndex, vertexElement, faceElement, xIndex, yIndex, zIndex, redIndex, greenIndex, blueIndex, rawPositions, rawColors, colorAccumulator, triangles);
            }

            if (rawPositions.Count == 0)
            {
                return null;
            }

            // The mean covers only vertices whose colors were actually read. It is null when there
            // were none.
            var averageColor = colorAccumulator.ComputeAverage();

            // Without vertex colors or without valid faces, keep the shared vertices
            // and return the mesh without a color texture.
            if (rawColors is null || triangles is null || triangles.Count == 0)
            {
                var fallbackMesh = new MeshGeometry3D();
                foreach (var position in rawPositions)
                {
                    fallbackMesh.Positions.Add(position);
                }

                if (triangles is not null)
                {
                    foreach (var (i0, i1, i2) in triangles)
                    {
                        // Faces that point outside the parsed positions are dropped, including
                        // faces that reach past a truncated vertex block.
                        if (IsValidIndex(i0, rawPositions.Count) &&
                            IsValidIndex(i1, rawPositions.Count) &&
                            IsValidIndex(i2, rawPositions.Count))
                        {
                            fallbackMesh.TriangleIndices.Add(i0);
                            fallbackMesh.TriangleIndices.Add(i1);
                            fallbackMesh.TriangleIndices.Add(i2);
                        }
                    }
                }

                // The atlas slot is null, so callers get only the mean color for shading.
                return new MeshLoadResult(fallbackMesh, averageColor, null);
            }

            // Build per-face geometry: each triangle gets its own 3 unique vertices,
            // so we can attach a per-face color by mapping each of its 3 texture
            // coordinates to the same pixel of a face-color atlas.
            var (flatMesh, faceColorAtlas) = BuildFlatPerFaceColoredMesh(rawPositions, rawColors, triangles);

            return new MeshLoadResult(flatMesh, averageColor, faceColorAtlas);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// For F triangles this produces up to 3F positions, indices and texture coordinates, plus one
    /// atlas pixel per face slot. Vertices are no longer shared, so each face can carry a flat
    /// color.
    /// </summary>
    private static (MeshGeometry3D flatMesh, BitmapSource? faceColorAtlas) BuildFlatPerFaceColoredMesh(
        List<Point3D> rawPositions,
        List<Color> rawColors,
        List<(int i0, int i1, int i2)> triangles)
    {
        var flatMesh = new MeshGeometry3D();
        var faceCount = triangles.Count;

        // Lay face colors out in a roughly-square atlas: (col, row) per triangle. Each
        // face's three unique vertices all share the same (col, row) UV so the renderer
        // samples a single solid pixel for that face.
        var textureWidth = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(faceCount)));
        // Example: 10 faces give a width of ceil(sqrt 10) = 4 and a height of ceil(10/4) = 3,
        // which is 12 pixels with two unused. The caller guarantees at least one face.
        var textureHeight = Math.Max(1, (int)Math.Ceiling((double)faceCount / textureWidth));
        // Unused slots stay all-zero, so they are transparent.
        var pixelBytes = new byte[textureWidth * textureHeight * 4]; // BGRA

        for (var faceIndex = 0; faceIndex < faceCount; faceIndex++)
        {
            var (i0, i1, i2) = triangles[faceIndex];
            if (!(IsValidIndex(i0, rawPositions.Count) && IsValidIndex(i1, rawPositions.Count) && IsValidIndex(i2, rawPositions.Count)))
            {
                // A skipped face still owns its atlas slot, because col and row come from
                // faceIndex rather than the count of emitted faces.
                continue;
            }

            flatMesh.Positions.Add(rawPositions[i0]);
            flatMesh.Positions.Add(rawPositions[i1]);
            flatMesh.Positions.Add(rawPositions[i2]);

            // This is the index of the first of the three positions just added, so each triangle
            // points only at its own vertices.
            var baseIndex = flatMesh.Positions.Count - 3;
            flatMesh.TriangleIndices.Add(baseIndex);
            flatMesh.TriangleIndices.Add(baseIndex + 1);
            flatMesh.TriangleIndices.Add(baseIndex + 2);

            // Channel means truncate. For example, reds of 10, 20 and 31 sum to 61, which gives
            // 20.
            var faceColor = AverageColor(rawColors[i0], rawColors[i1], rawColors[i2]);
            var col = faceIndex % textureWidth;
            var row = faceIndex / textureWidth;
            // With width 4, face 6 lands at col 2, row 1, byte offset (1*4+2)*4 = 24.
            var pixelOffset = (row * textureWidth + col) * 4;
            // BitmapSource.Create with Pbgra32: bytes are B,G,R,A with premultiplied
            // alpha, so for opaque pixels A=255 and the channel order is B,G,R.
            pixelBytes[pixelOffset] = faceColor.B;
            pixelBytes[pixelOffset + 1] = faceColor.G;
            pixelBytes[pixelOffset + 2] = faceColor.R;
            pixelBytes[pixelOffset + 3] = 255;

            // Sample at the pixel center rather than the exact corner to dodge any
            // edge-bleeding from wrap/filter interpolation.
            var u = (col + 0.5) / textureWidth;
            // For that face in a 4x3 atlas, u = 2.5/4 = 0.625 and v = 1.5/3 = 0.5.
            var v = (row + 0.5) / textureHeight;
            var texCoord = new System.Windows.Point(u, v);

            flatMesh.TextureCoordinates.Add(texCoord);
            flatMesh.TextureCoordinates.Add(texCoord);
            flatMesh.TextureCoordinates.Add(texCoord);
        }

        // The stride is width*4 bytes per row at 96 DPI. No palette is passed because Pbgra32 is
        // not indexed.
        var bitmap = BitmapSource.Create(
            textureWidth,
            textureHeight,
            96,
            96,
            PixelFormats.Pbgra32,
            null,
            pixelBytes,
            textureWidth * 4);
        // Freezing makes the bitmap immutable, which WPF requires before it can be used from other
        // threads.
        bitmap.Freeze();

        return (flatMesh, bitmap);
    }

    private static bool IsValidIndex(int index, int count) => index >= 0 && index < count;

    /// <summary>
    /// The sum of three bytes is at most 765, so the mean always fits a byte. FromRgb sets alpha to
    /// 255.
    /// </summary>
    private static Color AverageColor(Color a, Color b, Color c)
    {
        return Color.FromRgb(
            (byte)((a.R + b.R + c.R) / 3),
            (byte)((a.G + b.G + c.G) / 3),
            (byte)((a.B + b.B + c.B) / 3));
    }

    /// <summary>
    /// Type holds a scalar type name or the word "list". For lists, CountType and ListItemType hold
    /// the two type names from the header.
    /// </summary>
    private sealed class PlyProperty
    {
        public required string Type { get; init; }
        public required string Name { get; init; }
        public bool IsList { get; init; }
        public string? CountType { get; init; }
        public string? ListItemType { get; init; }
    }

    /// <summary>
    /// Count comes from the header and may exceed the records the body actually holds.
    /// </summary>
    private sealed class PlyElement
    {
        public required string Name { get; init; }
        public required int Count { get; init; }
        public List<PlyProperty> Properties { get; } = [];
    }

    /// <summary>
    /// Sums raw channel values before any clamping. Clamping happens only when the average is
    /// taken.
    /// </summary>
    private sealed class ColorAccumulator
    {
        private double _redSum;
        private double _greenSum;
        private double _blueSum;
        private int _count;

        public void Add(double red, double green, double blue)
        {
            _redSum += red;
            _greenSum += green;
            _blueSum += blue;
            _count++;
        }

        /// <summary>
        /// Mean vertex color across everything added. Returns <c>null</c> when no colors
        /// have been added yet.
        /// </summary>
        public Color? ComputeAverage()
        {
            if (_count == 0)
            {
                return null;
            }
            // Clamping and then casting truncates, so a mean of 127.9 becomes 127.
            return Color.FromRgb(
                (byte)Math.Clamp(_redSum / _count, 0.0, 255.0),
                (byte)Math.Clamp(_greenSum / _count, 0.0, 255.0),
                (byte)Math.Clamp(_blueSum / _count, 0.0, 255.0));
        }
    }

    /// <summary>
    /// Candidates are tried in order and matched case-insensitively, so "red" wins over
    /// "diffuse_red" when both exist. Returns -1 when none match.
    /// </summary>
    private static int FindColorPropertyIndex(PlyElement vertexElement, params string[] candidateNames)
    {
        foreach (var name in candidateNames)
        {
            var index = vertexElement.Properties.FindIndex(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Finds the first byte-wise occurrence of "end_header", then skips one optional CR and one
    /// optional LF. It returns the offset of the first body byte. Example: a marker at position 100
    /// followed by CRLF returns 112. Returns -1 when the marker never appears.
    /// </summary>
    private static int FindHeaderEnd(byte[] bytes)
    {
        var marker = "end_header"u8.ToArray();

        for (var i = 0; i <= bytes.Length - marker.Length; i++)
        {
            var match = true;
            for (var j = 0; j < marker.Length; j++)
            {
                if (bytes[i + j] != marker[j])
                {
                    match = false;
                    break;
                }
            }

            if (!match)
            {
                continue;
            }

            var cursor = i + marker.Length;
            if (cursor < bytes.Length && bytes[cursor] == (byte)'\r')
            {
                cursor++;
            }

            if (cursor < bytes.Length && bytes[cursor] == (byte)'\n')
            {
                cursor++;
            }

            return cursor;
        }

        return -1;
    }

    private static void ParseAsciiBody(
        byte[] bytes,
        int bodyStart,
        PlyElement vertexElement,
        PlyElement? faceElement,
        int xIndex,
        int yIndex,
        int zIndex,
        int redIndex,
        int greenIndex,
        int blueIndex,
        List<Point3D> rawPositions,
        List<Color>? rawColors,
        ColorAccumulator colorAccumulator,
        List<(int, int, int)>? triangles)
    {
        // Empty entries are removed before CR is trimmed. A blank line made only of CR therefore
        // survives as an empty record, while a bare LF blank line does not count.
        var bodyText = Encoding.ASCII.GetString(bytes, bodyStart, bytes.Length - bodyStart);
        var lines = bodyText.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.TrimEnd('\r'))
            .ToArray();

        var lineIndex = 0;
        // A line needs at least this many plus one tokens to hold all three coordinates.
        var maxVertexPropertyIndex = Math.Max(xIndex, Math.Max(yIndex, zIndex));
        var hasVertexColors = redIndex >= 0 && greenIndex >= 0 && blueIndex >= 0;

        // lineIndex carries over to the face loop, so faces start on the line after the last
        // vertex read. Reading stops at the declared count or at the end of the text.
        for (var vertexIndex = 0; vertexIndex < vertexElement.Count && lineIndex < lines.Length; vertexIndex++, lineIndex++)
        {
            var parts = lines[lineIndex].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A short line gives a placeholder vertex at the origin, so the vertices after it keep
            // the indices the faces use.
            if (parts.Length <= maxVertexPropertyIndex)
            {
                rawPositions.Add(new Point3D());
                rawColors?.Add(Colors.White);
                continue;
            }

            // A non-numeric coordinate throws, which TryLoad turns into a null result.
            rawPositions.Add(new Point3D(
                double.Parse(parts[xIndex], CultureInfo.InvariantCulture),
                double.Parse(parts[yIndex], CultureInfo.InvariantCulture),
                double.Parse(parts[zIndex], CultureInfo.InvariantCulture)));

            // Lines too short for the color columns get white. They are not added to the
            // accumulator, so the mean ignores them.
            if (hasVertexColors && parts.Length > Math.Max(redIndex, Math.Max(greenIndex, blueIndex)))
            {
                var red = double.Parse(parts[redIndex], CultureInfo.InvariantCulture);
                var green = double.Parse(parts[greenIndex], CultureInfo.InvariantCulture);
                var blue = double.Parse(parts[blueIndex], CultureInfo.InvariantCulture);
                colorAccumulator.Add(red, green, blue);
                // Clamping before the byte cast makes 300 become 255 instead of wrapping.
                // Fractions truncate.
                rawColors?.Add(Color.FromRgb(
                    (byte)Math.Clamp(red, 0, 255),
                    (byte)Math.Clamp(green, 0, 255),
                    (byte)Math.Clamp(blue, 0, 255)));
            }
            else
            {
                rawColors?.Add(Colors.White);
            }
        }

        if (faceElement is null || triangles is null)
        {
            return;
        }

        // Scalar properties declared before the index list take one token each.
        var listTokenIndex = Math.Max(0, faceElement.Properties.FindIndex(p => p.IsList));
        for (var faceIndex = 0; faceIndex < faceElement.Count && lineIndex < lines.Length; faceIndex++, lineIndex++)
        {
            var faceParts = lines[lineIndex].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The index list is a count followed by that many indices. Any tokens after them are
            // ignored.
            if (faceParts.Length <= listTokenIndex || !int.TryParse(faceParts[listTokenIndex], NumberStyles.Integer, CultureInfo.InvariantCulture, out var vertexCount) || faceParts.Length < listTokenIndex + 1 + vertexCount)
            {
                // Example: "3 0 1 2" with the list at token 0 needs four tokens. A shorter or
                // non-numeric line is skipped, but it still uses up a line and a face slot.
                continue;
            }

            var indices = new int[vertexCount];
            for (var i = 0; i < vertexCount; i++)
            {
                // A non-integer index throws and aborts the whole load.
                indices[i] = int.Parse(faceParts[listTokenIndex + 1 + i], CultureInfo.InvariantCulture);
            }

            AddFanTriangles(triangles, indices);
        }
    }

    /// <summary>
    /// Values are decoded with BitConverter, which follows the host byte order. The header check
    /// only admits little-endian files.
    /// </summary>
    private static void ParseBinaryBody(
        byte[] bytes,
        int bodyStart,
        PlyElement vertexElement,
        PlyElement? faceElement,
        int xIndex,
        int yIndex,
        int zIndex,
        int redIndex,
        int greenIndex,
        int blueIndex,
        List<Point3D> rawPositions,
        List<Color>? rawColors,
        ColorAccumulator colorAccumulator,
        List<(int, int, int)>? triangles)
    {
        var offset = bodyStart;
        var propertyOffsets = new int[vertexElement.Properties.Count];
        var stride = 0;

        // Vertex records are fixed-size, and each property's offset is the sum of the sizes before
        // it. For example, float x, y, z then uchar red, green, blue gives offsets 0, 4, 8, 12,
        // 13, 14 and a stride of 15.
        for (var i = 0; i < vertexElement.Properties.Count; i++)
        {
            propertyOffsets[i] = stride;
            stride += TypeSize(vertexElement.Properties[i].Type);
        }

        var hasVertexColors = redIndex >= 0 && greenIndex >= 0 && blueIndex >= 0;
        for (var vertexIndex = 0; vertexIndex < vertexElement.Count; vertexIndex++)
        {
            var recordStart = offset + vertexIndex * stride;
            // A partial final record ends reading, leaving fewer positions than declared.
            if (recordStart + stride > bytes.Length)
            {
                break;
            }

            var x = ReadTyped(bytes, recordStart + propertyOffsets[xIndex], vertexElement.Properties[xIndex].Type);
            var y = ReadTyped(bytes, recordStart + propertyOffsets[yIndex], vertexElement.Properties[yIndex].Type);
            var z = ReadTyped(bytes, recordStart + propertyOffsets[zIndex], vertexElement.Properties[zIndex].Type);
            rawPositions.Add(new Point3D(x, y, z));

            if (hasVertexColors)
            {
                var red = ReadTyped(bytes, recordStart + propertyOffsets[redIndex], vertexElement.Properties[redIndex].Type);
                var green = ReadTyped(bytes, recordStart + propertyOffsets[greenIndex], vertexElement.Properties[greenIndex].Type);
                var blue = ReadTyped(bytes, recordStart + propertyOffsets[blueIndex], vertexElement.Properties[blueIndex].Type);
                colorAccumulator.Add(red, green, blue);
                rawColors?.Add(Color.FromRgb(
                    (byte)Math.Clamp(red, 0, 255),
                    (byte)Math.Clamp(green, 0, 255),
                    (byte)Math.Clamp(blue, 0, 255)));
            }
            else
            {
                rawColors?.Add(Colors.White);
            }
        }

        // The offset advances by the declared count, not by the records read. After a truncated
        // vertex block it therefore lies past the data, and the face loop stops at its first
        // bounds check.
        offset += vertexElement.Count * stride;
        if (faceElement is null || triangles is null)
        {
            return;
        }

        // Each face record is read through its first list property: a count, then that many
        // items. The scalar properties around it are skipped by their sizes.
        var listProperty = faceElement.Properties.FirstOrDefault(p => p.IsList);
        // Without a list property no face indices can be read, so triangles stays empty.
        if (listProperty is null)
        {
            return;
        }

        // The header parser always sets both type names on list properties.
        var countTypeSize = TypeSize(listProperty.CountType!);
        var itemTypeSize = TypeSize(listProperty.ListItemType!);
        var listPropertyIndex = faceElement.Properties.IndexOf(listProperty);
        // Example: a "uchar flags" property before the list and an "int material" property after
        // it give 1 byte before and 4 bytes after.
        var bytesBeforeList = faceElement.Properties.Take(listPropertyIndex).Sum(p => TypeSize(p.Type));
        var bytesAfterList = faceElement.Properties.Skip(listPropertyIndex + 1).Sum(p => TypeSize(p.Type));

        for (var faceIndex = 0; faceIndex < faceElement.Count; faceIndex++)
        {
            offset += bytesBeforeList;
            if (offset + countTypeSize > bytes.Length)
            {
                break;
            }

            // The count is read in its declared type. A negative value from a signed type makes
            // the array allocation throw, which TryLoad catches.
            var count = (int)ReadTyped(bytes, offset, listProperty.CountType!);
            offset += countTypeSize;
            var indices = new int[count];
            var truncated = false;

            for (var i = 0; i < count; i++)
            {
                if (offset + itemTypeSize > bytes.Length)
                {
                    truncated = true;
                    break;
                }

                indices[i] = (int)ReadTyped(bytes, offset, listProperty.ListItemType!);
                offset += itemTypeSize;
            }

            // Faces read before the truncation keep their triangles.
            if (truncated)
            {
                break;
            }

            offset += bytesAfterList;
            // Lists shorter than three produce no triangles. Out-of-range indices are filtered
            // when the mesh is built.
            AddFanTriangles(triangles, indices);
        }
    }

    /// <summary>
    /// An n-index polygon becomes n-2 triangles that share the first index. A quad a, b, c, d
    /// yields (a, b, c) and (a, c, d).
    /// </summary>
    private static void AddFanTriangles(List<(int, int, int)> triangles, int[] indices)
    {
        if (indices.Length < 3)
        {
            return;
        }

        for (var i = 1; i < indices.Length - 1; i++)
        {
            triangles.Add((indices[0], indices[i], indices[i + 1]));
        }
    }

    /// <summary>
    /// Names are matched case-sensitively. Unknown names, including "list", count as 4 bytes.
    /// </summary>
    private static int TypeSize(string type)
    {
        return type switch
        {
            "char" or "int8" or "uchar" or "uint8" => 1,
            "short" or "int16" or "ushort" or "uint16" => 2,
            "int" or "int32" or "uint" or "uint32" or "float" or "float32" => 4,
            "double" or "float64" => 8,
            _ => 4,
        };
    }

    /// <summary>
    /// Unknown types are read as a 4-byte float, matching the size TypeSize gives them. Callers
    /// bound-check before reading, so BitConverter stays within the array.
    /// </summary>
    private static double ReadTyped(byte[] bytes, int offset, string type)
    {
        return type switch
        {
            "char" or "int8" => unchecked((sbyte)bytes[offset]),
            "uchar" or "uint8" => bytes[offset],
            "short" or "int16" => BitConverter.ToInt16(bytes, offset),
            "ushort" or "uint16" => BitConverter.ToUInt16(bytes, offset),
            "int" or "int32" => BitConverter.ToInt32(bytes, offset),
            "uint" or "uint32" => BitConverter.ToUInt32(bytes, offset),
            "float" or "float32" => BitConverter.ToSingle(bytes, offset),
            "double" or "float64" => BitConverter.ToDouble(bytes, offset),
            _ => BitConverter.ToSingle(bytes, offset),
        };
    }
}
