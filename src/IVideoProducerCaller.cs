/*
 * Declares one read-only text property, Name, identifying a caller.
 */
namespace TELTATRO.VideoProducerContext.DataAccess.MySQL
{
    public interface IVideoProducerCaller
    {
        string Name { get; }
    }
}
