/*
 * Stores a name and five coefficients (Kc1, Mc, Mu, KtS, KrS), given in that order to the
 * constructor. The setters are public, so the values can change later.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.DigitalTwin
{
    public class WorkpieceMaterial
    {
        public string Name { get; set; }
        public double Kc1{ get; set; }
        public double Mc{ get; set; }
        public double Mu{ get; set; }
        public double KtS{ get; set; }
        public double KrS{ get; set; }

        public WorkpieceMaterial(string name, double kc1, double mc, double mu,
                                double ktS, double krS)
        {
            this.Name = name;
            this.Kc1 = kc1;
            this.Mc  = mc;
            this.Mu  = mu;
            this.KtS = ktS;
            this.KrS = krS;
        }
    }
}
