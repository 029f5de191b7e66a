/*
 * Three link file kinds; UNKNOW is the zero default.
 */
namespace Startup
{
    public enum LinkFileType
    {
        UNKNOW,
        NORTARIX,
        SINSAME,
    }
}
