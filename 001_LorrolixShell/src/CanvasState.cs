/*
 * Two immutable records describe a canvas item's size, with aspect lock and optional font size,
 * and its position, both keyed by Id.
 */
namespace Lorrolix.Shell;

public sealed record CanvasSize(
  string Id,
  double Width,
  double Height,
  bool AspectLocked = true,
  double? FontSize = null);

public sealed record CanvasPlacement(string Id, double X, double Y);
