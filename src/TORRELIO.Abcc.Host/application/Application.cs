/*
 * Implements a host-side ABCC object with id 0xFF that owns one ApplicationInstance, registered in
 * the constructor, and turns two incoming commands into events. CreateStatic builds the object's
 * static description: a fixed name and revision, instance counts taken from the base class, and
 * handlers for Reset (0x05) and ResetRequest (0x10). Both handlers read the reset type from the
 * command extension and raise their event. Reset always answers with a plain response.
 * ResetRequest answers with an InvalidState error when a subscriber sets Cancel.
 */
using System;

using TORRELIO.Abcc.Host.enums;
using TORRELIO.Abcc.Host.local;
using TORRELIO.Abcc.Host.message;
using TORRELIO.Common.Abcc;

/**
 * This implements the Application Object (0xFF). This object is responsible for
 * controlling resets in the ABCC and retrieving information about the module.
 * This object is described in section 7.4 in ABP_TRM version 1.10. in
 * Anybus-CompactCom-40-30-Series-Software-Design-Guide. 
 * 
 * This Application Object implementation support all versions of ABCC.
 */

namespace TORRELIO.Abcc.Host.application
{
public class Application : Local<ApplicationInstance>
{
    // Public constants ********************************************************

    public const byte AbccObjectID = 0xFF;
    
    // Private constants *******************************************************

    private const byte SupportedRevision = 1;
    private const string ObjectName = "Application";
  
    // Public attributes *******************************************************

    public ApplicationInstance FirstInstance {get;}

    // Event stuff *************************************************************
    public event EventHandler<ResetEventArgs>? ResetCommandReceived;

    protected void OnResetCommandReceived(ResetEventArgs args)
    {
        // With no subscribers nothing is raised, but HandleReset still sends its normal response.
        ResetCommandReceived?.Invoke(this, args);
    }

    public event EventHandler<ResetRequestEventArgs>? ResetRequestCommandReceived;
    protected void OnResetRequestCommandReceived(ResetRequestEventArgs args)
    {
        ResetRequestCommandReceived?.Invoke(this, args);
    }

    // Public methods **********************************************************
    
    public Application() : base (AbccObjectID)
    {
        FirstInstance = new ApplicationInstance();

        // This is the only instance this class registers.
        Register(FirstInstance);
    }
    
    // Protected methods *******************************************************
    
    protected Message HandleReset(Message command)
    {
        if(command == null)
        {
            throw new ArgumentNullException(nameof(command));
        }

        ResetEventArgs args = new ResetEventArgs();
        // Only the second extension byte is read, so the extension must hold at least two bytes.
        // The byte is cast to ResetType without a range check, so undefined values reach
        // subscribers unchanged.
        args.TypeOfReset = (ResetType) command.CmdExt[1];
        OnResetCommandReceived(args);
        return command.NewResponse();
    }
    
    protected Message HandleResetRequest(Message command)
    {
        if(command == null)
        {
            throw new ArgumentNullException(nameof(command));
        }

        ResetRequestEventArgs args = new ResetRequestEventArgs();
        args.TypeOfReset = (ResetType) command.CmdExt[1];
        OnResetRequestCommandReceived(args);
        
        // All subscribers share one args object, so the value of Cancel left after the last one
        // has run decides the answer.
        if (args.Cancel)
        {
            return command.NewErrorResponse(ErrorCode.InvalidState);
        }
        
        return command.NewResponse();
    }
    
    protected override LocalStatic CreateStatic()
    {
        var builder = new LocalStatic.Builder();
        
        builder.SetNameCallback(() => ObjectName);

        builder.SetRevisionCallback(() => SupportedRevision);

        // These are passed as callbacks rather than values, so counts are read when the static
        // description is queried.
        builder.SetNumberOfInstancesCallback(NumberOfInstances);

        builder.SetHighestInstanceNoCallback(HighestInstanceNo);
        
        // Handlers are keyed by the command code cast to a byte. Reset and ResetRequest dispatch
        // to the methods above.
        builder.AddCommandHandler(
            (byte) CommandCode.Reset,
            this.HandleReset
        );
        
        builder.AddCommandHandler(
            (byte) CommandCode.ResetRequest,
            this.HandleResetRequest
        );
        
        return builder.Build();
    }
    
    // Nested types ************************************************************
    
    private enum CommandCode : byte
    {
        Reset                       = 0x05,
        ResetRequest                = 0x10,
    }    

}

}
