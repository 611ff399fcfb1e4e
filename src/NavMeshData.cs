/*
 * Reads a binary navmesh export into an array of face records and builds a grid over the face
 * centres for nearest-face and neighbour queries. LoadFromFile checks the header's magic number
 * and version, reads the face count, map bounds and maximum height, then reads one fixed-size
 * record per face in file order. SpatialIndex buckets each face's array position by the grid cell
 * of its centre, then collects, for every face, the other faces whose centres lie within one and a
 * half cells. Lookups work with array positions, except GetNearestFace, which builds a
 * PathFaceRecord from the indices stored in the face record itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TaleWorlds.Core;
using TaleWorlds.Library;

namespace HeadlessCampaignServer
{
    /// <summary>
    /// Loads and parses exported NavMesh data.
    /// </summary>
    public class NavMeshData
    {
        // File format constants
        private const uint MAGIC = 0x424E4C52;
        /// <summary>
        /// Only version 1 is accepted; any other value aborts loading before any face data is read.
        /// </summary>
        private const uint EXPECTED_VERSION = 1;
        
        /// <summary>
        /// Comes straight from the header; after LoadFromFile, Faces has exactly this length.
        /// </summary>
        public int FaceCount { get; private set; }
        public FaceData[] Faces { get; private set; }
        public Vec2 MapBoundsMin { get; private set; }
        public Vec2 MapBoundsMax { get; private set; }
        public float MaxHeight { get; private set; }
        
        /// <summary>
        /// Private, so instances come only from LoadFromFile.
        /// </summary>
        private NavMeshData() { }
        
        /// <summary>
        /// Load NavMesh data from binary file.
        /// </summary>
        public static NavMeshData LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException($"NavMesh data file not found: {path}");
            }
            
            // BinaryReader reads little-endian, and a file that ends early makes a read throw
            // EndOfStreamException. The using blocks dispose the reader and the stream on every
            // exit path.
            using (var stream = File.OpenRead(path))
            using (var reader = new BinaryReader(stream))
            {
                var data = new NavMeshData();
                
                // Read header
                uint magic = reader.ReadUInt32();
                // Checked first, so a file of another kind fails before any count or size from it
                // is used.
                if (magic != MAGIC)
                {
                    throw new InvalidDataException($"Invalid NavMesh magic: 0x{magic:X8}, expected 0x{MAGIC:X8}");
                }
                
                uint version = reader.ReadUInt32();
                if (version != EXPECTED_VERSION)
                {
                    throw new InvalidDataException($"Unsupported NavMesh version: {version}");
                }
                
                // A negative count makes the array allocation below throw OverflowException.
                data.FaceCount = reader.ReadInt32();
                // Read so the stream advances past these four bytes and the bounds that follow
                // start at the right offset.
                uint flags = reader.ReadUInt32();
                
                // Read bounds
                float minX = reader.ReadSingle();
                float minY = reader.ReadSingle();
                float maxX = reader.ReadSingle();
                float maxY = reader.ReadSingle();
                data.MapBoundsMin = new Vec2(minX, minY);
                data.MapBoundsMax = new Vec2(maxX, maxY);
                // Together with the reserved word read next, the header totals 40 bytes: four
                // 4-byte words, four bound floats, the height and the reserved word.
                data.MaxHeight = reader.ReadSingle();
                
                // Reserved
                uint reserved = reader.ReadUInt32();
                
                // Allocate faces
                data.Faces = new FaceData[data.FaceCount];
                
                // Read faces
                for (int i = 0; i < data.FaceCount; i++)
                {
                    // Each face record is 24 bytes: three ints, then three floats, read in
                    // initializer order, which is left to right. For example, 1000 faces make a
                    // file of 40 + 24000 = 24040 bytes.
                    data.Faces[i] = new FaceData
                    {
                        FaceIndex = reader.ReadInt32(),
                        GroupIndex = reader.ReadInt32(),
                        IslandIndex = reader.ReadInt32(),
                        CenterX = reader.ReadSingle(),
                        CenterY = reader.ReadSingle(),
                        CenterZ = reader.ReadSingle()
                    };
                }
                
                return data;
            }
        }
        
        /// <summary>
        /// Get face by index.
        /// </summary>
        public FaceData GetFace(int index)
        {
            // Out-of-range indices return default(FaceData) rather than throwing.
            if (index < 0 || index >= FaceCount)
            {
                return default;
            }
            return Faces[index];
        }
    }
    
    /// <summary>
    /// Spatial index for fast face lookup and neighbor computation.
    /// </summary>
    public class SpatialIndex
    {
        /// <summary>
        /// Grid keys are cell coordinates; the list values hold array positions into Faces, not the
        /// FaceIndex field.
        /// </summary>
        private readonly NavMeshData _navMesh;
        private readonly float _cellSize;
        private readonly Dictionary<(int, int), List<int>> _grid;
        /// <summary>
        /// ComputeNeighbors fills this for every array position from 0 to FaceCount-1, and each
        /// list excludes the face itself.
        /// </summary>
        private readonly Dictionary<int, List<int>> _neighbors;
        
        public SpatialIndex(NavMeshData navMesh, float cellSize = 10f)
        {
            _navMesh = navMesh;
            _cellSize = cellSize;
            _grid = new Dictionary<(int, int), List<int>>();
            _neighbors = new Dictionary<int, List<int>>();
            
            // Order matters: ComputeNeighbors reads _grid, so the grid must be complete first.
            BuildIndex();
            ComputeNeighbors();
        }
        
        private void BuildIndex()
        {
            for (int i = 0; i < _navMesh.FaceCount; i++)
            {
                var face = _navMesh.Faces[i];
                // A face belongs to exactly one cell, chosen from its centre's X and Y; Z is
                // ignored.
                var cell = GetCell(face.CenterX, face.CenterY);
                
                if (!_grid.ContainsKey(cell))
                {
                    _grid[cell] = new List<int>();
                }
                _grid[cell].Add(i);
            }
        }
        
        private void ComputeNeighbors()
        {
            // Faces count as neighbours when centres are closer than one and a half cells; with
            // the default 10 that is under 15 units, which always lies inside the 5x5 block
            // checked.
            float threshold = _cellSize * 1.5f;
            
            // Every face is tested against all faces in the 25 cells around its own, so the cost
            // grows with the number of faces per cell.
            for (int i = 0; i < _navMesh.FaceCount; i++)
            {
                _neighbors[i] = new List<int>();
                var face = _navMesh.Faces[i];
                var cell = GetCell(face.CenterX, face.CenterY);
                
                // Check 5x5 neighborhood
                for (int dx = -2; dx <= 2; dx++)
                {
                    for (int dy = -2; dy <= 2; dy++)
                    {
                        // Cells missing from the grid hold no faces and are skipped.
                        var neighborCell = (cell.Item1 + dx, cell.Item2 + dy);
                        if (_grid.ContainsKey(neighborCell))
                        {
                            foreach (int j in _grid[neighborCell])
                            {
                                // Excluding i keeps a face out of its own neighbour list. Two
                                // different faces at distance 0 still count as neighbours.
                                if (i != j)
                                {
                                    var other = _navMesh.Faces[j];
                                    float dist = Distance(face, other);
                                    if (dist < threshold)
                                    {
                                        _neighbors[i].Add(j);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// The cast truncates toward zero. With size 10, (37, 12) falls in cell (3, 1), and any
        /// value from -9.9 to 9.9 maps to 0 on that axis.
        /// </summary>
        private (int, int) GetCell(float x, float y)
        {
            return ((int)(x / _cellSize), (int)(y / _cellSize));
        }
        
        /// <summary>
        /// Planar distance between the centres; heights are not considered.
        /// </summary>
        private float Distance(FaceData a, FaceData b)
        {
            float dx = b.CenterX - a.CenterX;
            float dy = b.CenterY - a.CenterY;
            return MathF.Sqrt(dx * dx + dy * dy);
        }
        
        /// <summary>
        /// Find nearest face to a position.
        /// </summary>
        public PathFaceRecord GetNearestFace(float x, float y)
        {
            // The query point does not need to lie inside any face; the nearest centre wins.
            var cell = GetCell(x, y);
            float minDist = float.MaxValue;
            int bestFace = -1;
            
            // Search in expanding rings until no further ring can hold a nearer face, since faces in
            // ring r are at least r - 1 cells away
            for (int radius = 0; radius <= 10 && (bestFace < 0 || minDist > (radius - 1) * _cellSize); radius++)
            {
                // Example with size 10: a centre found 4 units away in ring 0 keeps the search
                // going for ring 1 (4 > 0) but stops it before ring 2 (4 is not above 10). If
                // nothing turns up in rings 0 to 10, the search ends anyway.
                for (int dx = -radius; dx <= radius; dx++)
                {
                    for (int dy = -radius; dy <= radius; dy++)
                    {
                        // Only the border of each ring is visited, since smaller radii already
                        // covered the inner cells; ring 2 visits 16 of its 25 cells.
                        if (radius > 0 && Math.Abs(dx) != radius && Math.Abs(dy) != radius)
                        {
                            continue; // Skip interior cells
                        }
                        
                        var searchCell = (cell.Item1 + dx, cell.Item2 + dy);
                        if (_grid.ContainsKey(searchCell))
                        {
                            foreach (int faceIdx in _grid[searchCell])
                            {
                                var face = _navMesh.Faces[faceIdx];
                                float dist = MathF.Sqrt(
                                    (face.CenterX - x) * (face.CenterX - x) +
                                    (face.CenterY - y) * (face.CenterY - y)
                                );
                                // Strict less-than keeps the first face found when distances tie.
                                if (dist < minDist)
                                {
                                    minDist = dist;
                                    bestFace = faceIdx;
                                }
                            }
                        }
                    }
                }
            }
            
            // bestFace is an array position; the returned record carries the face, group and
            // island indices stored in that face.
            if (bestFace >= 0)
            {
                var face = _navMesh.Faces[bestFace];
                return new PathFaceRecord(face.FaceIndex, face.GroupIndex, face.IslandIndex);
            }
            
            // Returned when no face centre lies in the 21x21 cells searched, including when the
            // mesh has no faces.
            return PathFaceRecord.NullFaceRecord;
        }
        
        /// <summary>
        /// Get neighbors of a face.
        /// </summary>
        public IEnumerable<int> GetNeighbors(int faceIndex)
        {
            if (_neighbors.TryGetValue(faceIndex, out var neighbors))
            {
                return neighbors;
            }
            // Unknown positions yield an empty sequence instead of throwing.
            return Array.Empty<int>();
        }
        
        /// <summary>
        /// Get face center position.
        /// </summary>
        public Vec2 GetFaceCenter(int faceIndex)
        {
            // Out-of-range positions return Vec2.Zero rather than throwing.
            if (faceIndex < 0 || faceIndex >= _navMesh.FaceCount)
            {
                return Vec2.Zero;
            }
            var face = _navMesh.Faces[faceIndex];
            return new Vec2(face.CenterX, face.CenterY);
        }
    }
}
