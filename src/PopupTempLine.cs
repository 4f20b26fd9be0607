/*
 * Represents a temporary line with an Action of cut, mountain fold or valley fold and a drag
 * Offset. The P1 and P2 getters add Offset to the stored points and the setters subtract it, so a
 * drag moves the visible line while m_p1 and m_p2 stay as they are until ApplyOffset bakes the
 * offset in. GetPen draws the line dashed in the tool color, or in the invalid color when Invalid
 * is set.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace PopUp3D
{
    internal class PopupTempLine : PopupLine
    {
        internal bool Invalid { get; set; }

        public override Point P1 {
            get {
                return m_p1 + Offset;
            }
            set {
                m_p1 = value - Offset;
            }
        }
        public override Point P2 {
            get {
                return m_p2 + Offset;
            }
            set {
                m_p2 = value - Offset;
            }
        }
        internal MainWindow.Action Action { get; set; }

        internal Vector Offset; // Offset beim Verschieben der Linie
        Point m_p1, m_p2;

        public PopupTempLine() {
            Action = MainWindow.Action.Cut;
        }

        public PopupTempLine(Point p1, Point p2) : base (p1, p2) {
            Action = MainWindow.Action.Cut;
        }

        public PopupTempLine(Point p1, Point p2, bool selected) : base(p1, p2) {
            Action = MainWindow.Action.Cut;
            IsSelected = selected;
        }

        public PopupTempLine(Point p1, Point p2, MainWindow.Action action) : base(p1, p2) {
            Action = action;
        }

        public PopupTempLine(PopupLine line) : base(line) {
            // The fold type is taken from the runtime type of the source line; any other type
            // becomes a cut.
            if (line is PopupMountainFold) {
                Action = MainWindow.Action.MountainFold;
            } else if (line is PopupValleyFold) {
                Action = MainWindow.Action.ValleyFold;
            } else {
                Action = MainWindow.Action.Cut;
            }
        }

        public override void ResetUseCount() {
            m_useCount = 1;
        }

        public override string Type() {
            return "Temp";
        }

        internal override System.Drawing.Pen GetPen(int width, bool reverse = false) {
            // reverse is ignored, and the base pen is always requested with false.
            System.Drawing.Pen result = base.GetPen(width, false);
            if(Invalid) {
                result.Color = Properties.Settings.Default.ToolsInvalidColor;
            } else {
                result.Color = Properties.Settings.Default.ToolsColor;
            }
            result.DashStyle = System.Drawing.Drawing2D.DashStyle.Custom;
            result.DashPattern = new float[] { 1.0F, 1.0F };
            return result;
        }

        internal override PopupLine NewLine(Point p1, Point p2) {
            return null;
        }

        internal void ApplyOffset() {
            // P1 = P1 + Offset stores m_p1 + Offset, because the getter adds the offset and the
            // setter removes it once; for m_p1 = (0,0) and Offset = (5,0), (10,0) is assigned and
            // (5,0) is stored. Offset is reset only afterwards so that P1 stays at (5,0).
            P1 = P1 + Offset;
            P2 = P2 + Offset;
            Offset = new Vector(); 
        }

        internal void MoveP1(Vector offset) {
            // This moves only the stored endpoint; Offset is still added on top when P1 is read.
            m_p1 = m_p1 + offset;
        }

        internal void MoveP2(Vector offset) {
            m_p2 = m_p2 + offset;
        }
    }
}
