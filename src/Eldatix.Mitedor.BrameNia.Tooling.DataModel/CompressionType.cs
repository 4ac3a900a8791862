/*
 * Internal choice between the Brotli and Deflate compression algorithms, visible only within this
 * assembly.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.DataModel
{
  internal enum CompressionAlgorithm
  {
    Brotli,
    Deflate
  }
}
