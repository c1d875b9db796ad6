namespace QuaviBex.Geometry
{
  /// <summary>
  /// Kind of construction element a line comes from.
  /// </summary>
  public enum ConstrKind
  {
    Wall,
    /// <summary>
    /// Columns from both column categories share this one kind.
    /// </summary>
    Column,
    Beam,
    Slab,
    Foundation
  }
}
