/*
 * A mutable pair of an axis index and a name, both settable after construction.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration.Model;

public class RecordingAxis {
    public RecordingAxis(int index, string name) {
        Index = index;
        Name = name;
    }

    public int Index { get; set; }
    public string Name { get; set; }
}
