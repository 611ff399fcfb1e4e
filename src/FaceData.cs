namespace HeadlessCampaignServer
{
    /// <summary>
    /// One navmesh face record (24 bytes in the navmesh file).
    /// </summary>
    public struct FaceData
    {
        public int FaceIndex;
        public int GroupIndex;
        public int IslandIndex;
        public float CenterX;
        public float CenterY;
        public float CenterZ;
    }
}
