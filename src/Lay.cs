/*
 * Declares a message-only exception and a field holder carrying a Revit colour and material
 * element id.
 */
using System;
using Autodesk.Revit.DB;

namespace RalreTec
{
    class FdEx : Exception { public FdEx(string m) : base(m) { } }

    class Lay
    {
        public string Name, Kind, Key;
        public double T;
        public bool St, Air;
        public Color Col;
        public ElementId MatId;
    }
}
