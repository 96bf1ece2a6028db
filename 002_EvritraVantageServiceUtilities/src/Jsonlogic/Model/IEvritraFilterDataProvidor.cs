namespace Evritra.VantageService.Utilities.Jsonlogic.Model
{
    /// <summary>
    /// Marks an object that supplies the data rules are evaluated against.
    /// </summary>
    public interface IEvritraFilterDataProvidor
    {
    }
}
