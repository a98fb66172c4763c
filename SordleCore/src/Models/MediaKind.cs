/*
 * Kind of title a user list holds, manga or anime.
 */
namespace Sordle.Core.Models;

public enum MediaKind
{
    Manga = 0,
    Anime = 1,
}
