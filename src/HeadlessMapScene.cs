/*
 * Implements the campaign map-scene contract for a headless server by reading a prebuilt
 * navigation mesh from a binary file instead of loading a rendered scene. Load builds three
 * objects in a fixed order: the mesh data, then a spatial index over it built with the parameter
 * 15, then an A* pathfinder that uses both. It also copies the map bounds and maximum height from
 * the mesh. Position-to-face lookups go through the spatial index, terrain and height are read
 * from per-face mesh records, and path queries are handed to the pathfinder. Visual, weather,
 * siege and atmosphere queries return fixed or empty values, and a creator class hands out fresh,
 * unloaded instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.Settlements;
using CampaignTerrainType = TaleWorlds.Core.TerrainType;

namespace HeadlessCampaignServer
{
    /// <summary>
    /// Custom IMapScene implementation for dedicated server.
    /// Uses exported NavMesh data instead of loading Scene objects.
    /// </summary>
    public class HeadlessMapScene : IMapScene
    {
        /// <summary>
        /// Holds the loaded mesh; it is null before Load and after Destroy. GetFaceAtIndex and
        /// GetFaceVertexZ index it without a null check, so they require Load to have succeeded
        /// first.
        /// </summary>
        private NavMeshData _navMesh;
        /// <summary>
        /// Answers position-to-face and face-center queries. The null checks on this field let
        /// those methods return a null face record or Vec2.Zero when nothing is loaded.
        /// </summary>
        private SpatialIndex _spatialIndex;
        private AStarPathfinder _pathfinder;
        
        /// <summary>
        /// These are copied from the mesh in Load and stay at their zero defaults until then, so
        /// GetTerrainSize returns (0,0) before loading.
        /// </summary>
        private Vec2 _mapMin;
        private Vec2 _mapMax;
        private float _maxHeight;
        private float _winterFactor;
        /// <summary>
        /// Set only after every load step has succeeded; it makes repeated Load calls no-ops and
        /// chooses between real and fallback bounds in GetMapBorders.
        /// </summary>
        private bool _isLoaded;

        public void Load()
        {
            // A second call does nothing; to reload, call Destroy first, because Destroy clears
            // this flag.
            if (_isLoaded) return;
            
            try
            {
                // The file location is resolved under the game's base path inside this module's
                // NavMeshData folder.
                string navDataPath = Path.Combine(
                    BasePath.Name, "Modules", "HeadlessCampaignServer", "NavMeshData", "campaign_navmesh.bin"
                );
                
                Debug.Print($"[HeadlessMapScene] Loading NavMesh from: {navDataPath}", 0, Debug.DebugColor.White);
                
                // A missing file throws instead of leaving the scene empty; the catch below logs
                // the error and rethrows it to the caller.
                if (!File.Exists(navDataPath))
                {
                    Debug.Print("[HeadlessMapScene] ERROR: NavMesh file not found!", 0, Debug.DebugColor.White);
                    throw new FileNotFoundException($"NavMesh data not found: {navDataPath}");
                }
                
                // The order matters: the spatial index needs the mesh, and the pathfinder needs
                // both the mesh and the index.
                _navMesh = NavMeshData.LoadFromFile(navDataPath);
                Debug.Print("[HeadlessMapScene] NavMesh loaded, building spatial index...", 0, Debug.DebugColor.White);
                
                _spatialIndex = new SpatialIndex(_navMesh, 15.0f);
                Debug.Print("[HeadlessMapScene] Spatial index built, creating pathfinder...", 0, Debug.DebugColor.White);
                
                _pathfinder = new AStarPathfinder(_navMesh, _spatialIndex);
                Debug.Print("[HeadlessMapScene] Pathfinder created", 0, Debug.DebugColor.White);
                
                _mapMin = _navMesh.MapBoundsMin;
                _mapMax = _navMesh.MapBoundsMax;
                _maxHeight = _navMesh.MaxHeight;
                // The flag is set last, so an exception in any earlier step leaves it false and a
                // later Load call tries again from the start.
                _isLoaded = true;
                
                Debug.Print($"[HeadlessMapScene] Loaded {_navMesh.FaceCount} faces", 0, Debug.DebugColor.White);
                Debug.Print($"[HeadlessMapScene] Map bounds: ({_mapMin.x:F1}, {_mapMin.y:F1}) to ({_mapMax.x:F1}, {_mapMax.y:F1})", 0, Debug.DebugColor.White);
            }
            catch (Exception ex)
            {
                Debug.Print($"[HeadlessMapScene] CRITICAL ERROR in Load: {ex.Message}", 0, Debug.DebugColor.White);
                Debug.Print($"[HeadlessMapScene] Stack: {ex.StackTrace}", 0, Debug.DebugColor.White);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        public void AfterLoad()
        {
            Debug.Print("[HeadlessMapScene] AfterLoad called", 0, Debug.DebugColor.White);
        }

        public void Destroy()
        {
            Debug.Print("[HeadlessMapScene] Destroy called", 0, Debug.DebugColor.White);
            // Dropping all three references returns the object to its unloaded state, which makes
            // query methods fall back to their defaults.
            _navMesh = null;
            _spatialIndex = null;
            _pathfinder = null;
            _isLoaded = false;
        }

        #region Map Bounds

        public void GetMapBorders(out Vec2 minimumPosition, out Vec2 maximumPosition, out float maximumHeight)
        {
            // Before loading, fixed fallback values are returned: (0,0) to (800,650) with a
            // maximum height of 100.
            if (!_isLoaded)
            {
                minimumPosition = new Vec2(0, 0);
                maximumPosition = new Vec2(800, 650);
                maximumHeight = 100.0f;
                return;
            }
            
            minimumPosition = _mapMin;
            maximumPosition = _mapMax;
            maximumHeight = _maxHeight;
        }

        public Vec2 GetTerrainSize()
        {
            // The result is the extent of the bounds, not a position. For example, bounds (10,20)
            // to (810,670) give (800,650).
            return new Vec2(_mapMax.x - _mapMin.x, _mapMax.y - _mapMin.y);
        }

        #endregion

        #region Pathfinding

        public PathFaceRecord GetFaceIndex(in CampaignVec2 vec2)
        {
            // Returns whatever face the index reports for the coordinates, or the null record when
            // nothing is loaded.
            if (_spatialIndex == null) return PathFaceRecord.NullFaceRecord;
            return _spatialIndex.GetNearestFace(vec2.X, vec2.Y);
        }

        public PathFaceRecord GetFaceAtIndex(int faceIndex)
        {
            // Out-of-range indices, including negative ones, give the null record instead of
            // throwing.
            if (faceIndex < 0 || faceIndex >= _navMesh.FaceCount)
                return PathFaceRecord.NullFaceRecord;
            
            FaceData face = _navMesh.Faces[faceIndex];
            // The record is rebuilt from the stored face, group and island indices of the mesh
            // face.
            return new PathFaceRecord(face.FaceIndex, face.GroupIndex, face.IslandIndex);
        }

        public int GetNumberOfNavigationMeshFaces()
        {
            // Reports 0 faces before Load instead of throwing.
            return _navMesh?.FaceCount ?? 0;
        }

        public Vec2 GetNavigationMeshCenterPosition(PathFaceRecord face)
        {
            if (_spatialIndex == null) return Vec2.Zero;
            return _spatialIndex.GetFaceCenter(face.FaceIndex);
        }

        public Vec2 GetNavigationMeshCenterPosition(int faceIndex)
        {
            if (_spatialIndex == null) return Vec2.Zero;
            return _spatialIndex.GetFaceCenter(faceIndex);
        }

        public bool GetPathBetweenAIFaces(
            PathFaceRecord startingFace,
            PathFaceRecord endingFace,
            Vec2 startingPosition,
            Vec2 endingPosition,
            float agentRadius,
            NavigationPath path,
            int[] excludedFaceIds,
            float extraCostMultiplier,
            int regionSwitchCostFromLandToSea,
            int regionSwitchCostFromSeaToLand)
        {
            // Returns false when there is nothing to search with or nothing to write the result
            // into.
            if (_pathfinder == null || path == null)
                return false;

            try
            {
                return _pathfinder.FindPath(
                    startingFace.FaceIndex,
                    endingFace.FaceIndex,
                    startingPosition,
                    endingPosition,
                    path,
                    excludedFaceIds,
                    extraCostMultiplier,
                    regionSwitchCostFromLandToSea,
                    regionSwitchCostFromSeaToLand
                );
            }
            catch (Exception ex)
            {
                // Any pathfinder exception is logged and reported as "no path", so callers never
                // see it.
                Debug.Print($"[HeadlessMapScene] ERROR in GetPathBetweenAIFaces: {ex.Message}", 0, Debug.DebugColor.White);
                return false;
            }
        }

        public bool GetPathDistanceBetweenAIFaces(
            PathFaceRecord startingAiFace,
            PathFaceRecord endingAiFace,
            Vec2 startingPosition,
            Vec2 endingPosition,
            float agentRadius,
            float distanceLimit,
            out float distance,
            int[] excludedFaceIds,
            int regionSwitchCostFromLandToSea,
            int regionSwitchCostFromSeaToLand)
        {
            // A fresh path is used on each call, and the cost multiplier passed below is 1.0,
            // which means no extra scaling.
            NavigationPath path = new NavigationPath();
            
            if (GetPathBetweenAIFaces(
                startingAiFace, endingAiFace, startingPosition, endingPosition,
                agentRadius, path, excludedFaceIds, 1.0f,
                regionSwitchCostFromLandToSea, regionSwitchCostFromSeaToLand))
            {
                distance = _pathfinder.CalculatePathDistance(path, startingPosition, endingPosition);
                // The distance is reported even when it is over the limit. For example, with a
                // distance of 120 and a limit of 100, distance is 120 and the method returns
                // false.
                return distance <= distanceLimit;
            }
            
            // When no path is found, the distance is float.MaxValue, so no finite limit can accept
            // it.
            distance = float.MaxValue;
            return false;
        }

        public bool IsLineToPointClear(PathFaceRecord startingFace, Vec2 position, Vec2 destination, float agentRadius)
        {
            // Simplified - just check if destination is accessible
            PathFaceRecord destFace = GetFaceIndex(new CampaignVec2(destination, true));
            return destFace.IsValid();
        }

        public Vec2 GetLastPointOnNavigationMeshFromPositionToDestination(
            PathFaceRecord startingFace,
            Vec2 position,
            Vec2 destination,
            int[] excludedFaceIds = null)
        {
            NavigationPath tempPath = new NavigationPath();
            // The destination's face is looked up as a land position.
            PathFaceRecord destFace = GetFaceIndex(new CampaignVec2(destination, true));
            
            // The search uses radius 0, multiplier 1.0 and a region-switch cost of 1 in each
            // direction.
            if (GetPathBetweenAIFaces(startingFace, destFace, position, destination, 0f, tempPath, excludedFaceIds, 1.0f, 1, 1))
            {
                if (tempPath.Size > 0)
                {
                    // Returns the final path point. If the search fails or the path is empty, the
                    // raw destination is returned below.
                    return tempPath.PathPoints[tempPath.Size - 1];
                }
            }
            
            return destination;
        }

        public Vec2 GetLastPositionOnNavMeshFaceForPointAndDirection(PathFaceRecord startingFace, Vec2 position, Vec2 destination)
        {
            // Simplified - return destination
            return destination;
        }

        public CampaignVec2 GetNearestFaceCenterForPosition(in CampaignVec2 vec2, int[] excludedFaceIds)
        {
            PathFaceRecord face = GetFaceIndex(in vec2);
            // If a face is found, its center replaces the input but keeps the input's land flag.
            // Otherwise the input comes back unchanged.
            if (face.IsValid())
            {
                Vec2 center = GetNavigationMeshCenterPosition(face);
                return new CampaignVec2(center, vec2.IsOnLand);
            }
            return vec2;
        }

        public CampaignVec2 GetNearestFaceCenterForPositionWithPath(
            PathFaceRecord pathFaceRecord,
            bool targetIsLand,
            float maxDist,
            int[] excludedFaceIds)
        {
            // Returns the center of the given face, tagged with the caller's land flag.
            Vec2 center = GetNavigationMeshCenterPosition(pathFaceRecord);
            return new CampaignVec2(center, targetIsLand);
        }

        public CampaignVec2 GetAccessiblePointNearPosition(in CampaignVec2 vec2, float radius)
        {
            // Gives the same result as GetNearestFaceCenterForPosition with no excluded faces.
            return GetNearestFaceCenterForPosition(in vec2, null);
        }

        #endregion

        #region Terrain

        public CampaignTerrainType GetFaceTerrainType(PathFaceRecord face)
        {
            // Mountain is returned both when no mesh is loaded and when the face index is out of
            // range.
            if (_navMesh == null) return CampaignTerrainType.Mountain;
            
            if (face.FaceIndex < 0 || face.FaceIndex >= _navMesh.FaceCount)
                return CampaignTerrainType.Mountain;
            
            // The stored group index is cast directly to the terrain enum, so the exported mesh
            // must number its groups the same way TerrainType numbers its values.
            return (CampaignTerrainType)_navMesh.Faces[face.FaceIndex].GroupIndex;
        }

        public CampaignTerrainType GetTerrainTypeAtPosition(in CampaignVec2 vec2)
        {
            PathFaceRecord face = GetFaceIndex(in vec2);
            return GetFaceTerrainType(face);
        }

        public List<CampaignTerrainType> GetEnvironmentTerrainTypes(in CampaignVec2 vec2)
        {
            var types = new List<CampaignTerrainType>();
            // The list always holds exactly one entry: the terrain under the position itself.
            types.Add(GetTerrainTypeAtPosition(in vec2));
            return types;
        }

        public List<CampaignTerrainType> GetEnvironmentTerrainTypesCount(
            in CampaignVec2 vec2,
            out CampaignTerrainType currentPositionTerrainType)
        {
            // Fills the out value and the list with the same single terrain type.
            currentPositionTerrainType = GetTerrainTypeAtPosition(in vec2);
            var types = new List<CampaignTerrainType>();
            types.Add(currentPositionTerrainType);
            return types;
        }

        public MapPatchData GetMapPatchAtPosition(in CampaignVec2 position)
        {
            // Returns an all-default patch record for every position.
            return default(MapPatchData);
        }

        public string GetTerrainTypeName(CampaignTerrainType type)
        {
            return type.ToString();
        }

        #endregion

        #region Height and Weather

        public float GetFaceVertexZ(PathFaceRecord navMeshFace)
        {
            // Out-of-range faces give a height of 0; this method needs a loaded mesh.
            if (navMeshFace.FaceIndex < 0 || navMeshFace.FaceIndex >= _navMesh.FaceCount)
                return 0f;
            // Returns the single stored center height of the face, with no interpolation across
            // it.
            return _navMesh.Faces[navMeshFace.FaceIndex].CenterZ;
        }

        public bool GetHeightAtPoint(in CampaignVec2 point, ref float height)
        {
            PathFaceRecord face = GetFaceIndex(in point);
            if (face.IsValid())
            {
                // Every point that maps to the same face gets that face's center height.
                height = _navMesh.Faces[face.FaceIndex].CenterZ;
                return true;
            }
            // The height is reset to 0 even though it was passed by ref, so a failed lookup
            // overwrites the caller's value.
            height = 0f;
            return false;
        }

        public void GetTerrainHeightAndNormal(Vec2 position, out float height, out Vec3 normal)
        {
            // The position is looked up as a land position.
            PathFaceRecord face = GetFaceIndex(new CampaignVec2(position, true));
            if (face.IsValid())
            {
                height = _navMesh.Faces[face.FaceIndex].CenterZ;
            }
            else
            {
                height = 0f;
            }
            // The normal is always straight up, whatever the height or face.
            normal = Vec3.Up;
        }

        public Vec3 GetGroundNormal(Vec2 position)
        {
            return Vec3.Up;
        }

        public float GetWinterTimeFactor()
        {
            return _winterFactor;
        }

        public float GetSnowAmountAtPosition(Vec2 position)
        {
            return 0f;
        }

        public float GetRainAmountAtPosition(Vec2 position)
        {
            return 0f;
        }

        #endregion

        #region Settlements and Siege

        public void GetSiegeCampFrames(
            Settlement settlement,
            out List<MatrixFrame> siegeCamp1GlobalFrames,
            out List<MatrixFrame> siegeCamp2GlobalFrames)
        {
            // Both lists are always empty, so callers get no siege camp frames for any settlement.
            siegeCamp1GlobalFrames = new List<MatrixFrame>();
            siegeCamp2GlobalFrames = new List<MatrixFrame>();
        }

        #endregion

        #region Scene Levels and Atmosphere

        public uint GetSceneLevel(string name)
        {
            return 0;
        }

        public void SetSceneLevels(List<string> levels)
        {
        }

        public List<AtmosphereState> GetAtmosphereStates()
        {
            return new List<AtmosphereState>();
        }

        public void SetAtmosphereColorgrade(CampaignTerrainType terrainType)
        {
        }

        #endregion

        #region Entities

        public void AddNewEntityToMapScene(string entityId, in CampaignVec2 position)
        {
        }

        #endregion

        #region CRC Checks

        public uint GetSceneXmlCrc()
        {
            // Returns a constant that does not depend on any loaded data, so every run reports the
            // same value.
            return 12345;
        }

        public uint GetSceneNavigationMeshCrc()
        {
            // Also constant, and independent of the mesh file that Load reads.
            return 67890;
        }

        #endregion

        #region IMapScene Explicit Interface Implementations
        
        /// <summary>
        /// These explicit members forward interface calls with in, out and ref parameters to the
        /// public methods above, so both call routes run the same code.
        /// </summary>
        PathFaceRecord IMapScene.GetFaceIndex(in CampaignVec2 vec2) => GetFaceIndex(in vec2);
        CampaignTerrainType IMapScene.GetTerrainTypeAtPosition(in CampaignVec2 vec2) => GetTerrainTypeAtPosition(in vec2);
        List<CampaignTerrainType> IMapScene.GetEnvironmentTerrainTypes(in CampaignVec2 vec2) => GetEnvironmentTerrainTypes(in vec2);
        List<CampaignTerrainType> IMapScene.GetEnvironmentTerrainTypesCount(in CampaignVec2 vec2, out CampaignTerrainType currentPositionTerrainType) => GetEnvironmentTerrainTypesCount(in vec2, out currentPositionTerrainType);
        MapPatchData IMapScene.GetMapPatchAtPosition(in CampaignVec2 position) => GetMapPatchAtPosition(in position);
        CampaignVec2 IMapScene.GetNearestFaceCenterForPosition(in CampaignVec2 vec2, int[] excludedFaceIds) => GetNearestFaceCenterForPosition(in vec2, excludedFaceIds);
        CampaignVec2 IMapScene.GetAccessiblePointNearPosition(in CampaignVec2 vec2, float radius) => GetAccessiblePointNearPosition(in vec2, radius);
        bool IMapScene.GetHeightAtPoint(in CampaignVec2 point, ref float height) => GetHeightAtPoint(in point, ref height);
        void IMapScene.AddNewEntityToMapScene(string entityId, in CampaignVec2 position) => AddNewEntityToMapScene(entityId, in position);
        
        #endregion
    }

    /// <summary>
    /// Custom IMapSceneCreator for dedicated server.
    /// </summary>
    public class HeadlessMapSceneCreator : IMapSceneCreator
    {
        public IMapScene CreateMapScene()
        {
            Debug.Print("[HeadlessMapSceneCreator] Creating HeadlessMapScene", 0, Debug.DebugColor.White);
            // Each call returns a new, unloaded instance, so Load must be called on it before any
            // real queries are made.
            return new HeadlessMapScene();
        }
    }
}
