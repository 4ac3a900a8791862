/*
 * Event data that carries which kind of reset occurred to event handlers.
 */
using System;

namespace TORRELIO.Abcc.Host.application
{
public class ResetEventArgs: EventArgs
{
    public ResetType TypeOfReset { get; set; }
}

}
