namespace SELLANOR.Common
{
    /// <summary>
    /// Pen settings of the drawn theme icons.
    /// </summary>
    public static class Class_DrawingPen
    {
        /// <summary>
        /// The numbered line effects an icon control takes in its integer EfTy property (0 draws
        /// the icon solid, without an effect).
        /// </summary>
        public struct LineNumber
        {
            public static readonly LineNumber ID01 = new LineNumber(1);

            private readonly int _id;

            private LineNumber(int id)
            {
                _id = id;
            }

            public static implicit operator int(LineNumber line) => line._id;
        }
    }
}
