/*
 * Plain data classes describe a pattern as outline points grouped into pieces plus named
 * parameters, with the pattern composing its family name and reading parameter defaults from its
 * own list.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RalreTec
{
    /// 2D vertex with optional Scale / Layer labels.
    public class PV
    {
        public double X, Y;
        public string Scale, Layer;
        public PV(double x, double y, string scale = null, string layer = null) { X = x; Y = y; Scale = scale; Layer = layer; }
        /// <summary>
        /// S and L return a new vertex with only that label replaced, leaving this one unchanged.
        /// </summary>
        public PV S(string scale) { return new PV(X, Y, scale, Layer); }
        public PV L(string layer) { return new PV(X, Y, Scale, layer); }
    }

    /// Panel piece: kind, polygon, dimension param names, material and role.
    public class Piece
    {
        public PK Kind;
        public List<PV> V;    // polygon vertices
        public string LA, LB; // X,Y dim param names
        public string Mat;
        public string Role;
    }

    /// One panel parameter: name, formula, spec, group, value.
    public class PDef
    {
        public string Name, Formula;
        public ForgeTypeId Spec, Group;
        public double Value;
        public bool Instance;
    }

    public class Pat
    {
        public string Id, Name, Group, Tile, Desc;
        public TilePatternsBuiltIn Tp;
        public int N;        // corner count of the tile
        public double Th0;   // angle of corner 0
        /// <summary>
        /// With Tile "Hex" and Name "Wave" this gives "AQ Panel - Hex - Wave".
        /// </summary>
        public string FamilyName { get { return "AQ Panel - " + Tile + " - " + Name; } }
        /// <summary>
        /// Takes the first parameter whose name matches exactly, so duplicates resolve to the
        /// earliest; an unknown name yields 0.
        /// </summary>
        public double Def(string p) { var d = Params.FirstOrDefault(x => x.Name == p); return d != null ? d.Value : 0; }
        public List<PDef> Params = new List<PDef>();
        public List<Piece> Pieces = new List<Piece>();
    }
}
