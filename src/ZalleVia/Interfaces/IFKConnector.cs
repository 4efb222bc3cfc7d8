/*
 * Contract for a connector with bool-returning Connect, Disconnect and OnTest.
 */
namespace ZalleVia.Interfaces
{
    public interface IFKConnector
    {
        bool Connect();

        void Disconnect();

        void OnTest();
    }
}
