/*
 * Three-way rating for an update event line: good, informational or bad.
 */
namespace GalneRo.Models
{
  public enum EntryType
  {
    Good,
    Info,
    Bad
  }
}
