/*
 * Temporary polygon moved along m_translate by an offset; the same offset, times
 * m_popupOffsetSign, shifts its 2D popup points in Y through OffsetVector.
 */
using System.Windows;
using System.Windows.Media.Media3D;

namespace PopUp3D
{
    internal abstract class PaperTempFrontPolygon : PaperTempPolygon
    {
        protected double m_offset;
        protected int m_popupOffsetSign;
        internal double Offset => m_offset;

        public PaperTempFrontPolygon()
        {
            m_offset = 0;
        }

        public PaperTempFrontPolygon(PaperBasePolygon polygon) : base(polygon)
        {
            m_tempTransform = new TranslateTransform3D();
            m_offset = 0;
        }

        /// <summary>
        /// Casts m_tempTransform, which must already be a TranslateTransform3D. Example:
        /// m_translate (0,0,1) with offset 3 gives translation (0,0,3).
        /// </summary>
        internal override void UpdateTransform(double offset)
        {
            m_offset = offset;
            var transform = (TranslateTransform3D)m_tempTransform;
            transform.OffsetX = m_translate.X * offset;
            transform.OffsetY = m_translate.Y * offset;
            transform.OffsetZ = m_translate.Z * offset;
        }

        internal override Vector OffsetVector() => new Vector(0, m_offset * m_popupOffsetSign);
    }
}
