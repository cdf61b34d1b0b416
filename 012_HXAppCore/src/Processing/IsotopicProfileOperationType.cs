/*
 * Names the three operations on an isotopic profile: insert, remove or replace.
 */
namespace HXApp.Core.Processing
{
    public enum IsotopicProfileOperationType
    {
        Insert,
        Remove,
        Replace,        
    }
}
