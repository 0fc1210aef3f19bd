namespace Welsalor.DbManager.Enums
{
    /// <summary>
    /// Max gives nvarchar(max); another length is cast from its number.
    /// </summary>
    public enum NvarcharMaxLength
    {
        Max = -1
    }
}
