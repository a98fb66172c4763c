/*
 * Page layout stored per title in its progress record.
 */
namespace Sordle.Core.Models;

public enum ReaderMode
{
    Paged = 0,
    Vertical = 1,
}
