/*
 * Kinds of data source object, with Study as 0 and Activity as 1.
 */
namespace FensaRex.Services.Contexts
{
    public enum DataSourceObjectTypes
    {
        Study = 0,
        Activity = 1
    }
}
