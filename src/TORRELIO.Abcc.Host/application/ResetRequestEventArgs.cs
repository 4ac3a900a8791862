/*
 * Reset request data naming the reset type; the inherited Cancel property lets handlers ask to
 * stop the reset.
 */
using System.ComponentModel;

namespace TORRELIO.Abcc.Host.application
{
public class ResetRequestEventArgs: CancelEventArgs
{
    public ResetType TypeOfReset { get; set; }
}

}
