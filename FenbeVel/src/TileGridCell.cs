namespace FenbeVel
{
    /// <summary>One cell of a tile grid: its position on the hosted plane and the tile it carries.</summary>
    public readonly struct TileGridCell
    {
        public double CellU { get; }
        public double CellV { get; }
        public string ShapeKey { get; }
        public double TileWidth { get; }
        public double TileHeight { get; }
        public double TileDepth { get; }

        public TileGridCell(double u, double v, string shapeKey, double tileWidth = 0, double tileHeight = 0, double tileDepth = 0)
        {
            CellU = u;
            CellV = v;
            ShapeKey = shapeKey;
            TileWidth = tileWidth;
            TileHeight = tileHeight;
            TileDepth = tileDepth;
        }
    }
}
