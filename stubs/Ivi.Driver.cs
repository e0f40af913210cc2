// Stand-in for the IVI Foundation's Ivi.Driver assembly, not its code: the one identity member that
// the chassis drivers' callers read.
namespace Ivi.Driver
{
    public interface IIviDriverIdentity
    {
        string InstrumentModel { get; }
    }
}
