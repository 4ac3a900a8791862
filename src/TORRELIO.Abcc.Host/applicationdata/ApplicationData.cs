/*
 * Serves the Application Data object (0xFE), whose instances are ADIs. The static part reports a
 * name, revision 2 and instance counts, and handles one command, GetInstanceNumberByOrder (0x10),
 * which maps a 1-based position to an instance id. Incoming process data goes through
 * HandleReceivedAdiProcessData, which stores values only when the ADI's validation returns null.
 * Outgoing data goes through HandleTransmitAdiProcessData, which fills the caller's list and
 * passes back the ADI's error code. The constructor registers no instances and only sets the
 * object id.
 */
using TORRELIO.Abcc.Host.enums;
using TORRELIO.Abcc.Host.local;
using TORRELIO.Abcc.Host.message;
using TORRELIO.Common.Abcc;
using System.Collections.Generic;
using System;

/**
 * Industrial Ethernet version of the Application Data Object (0xFE).
 *
 * See section 7.5 in Anybus-CompactCom 40 Software Design Guide for EtherCAT.
 */

namespace TORRELIO.Abcc.Host.applicationdata
{

public class ApplicationData: Local<IApplicationDataInstance>
{
    // Public constants ********************************************************

    // Object id as described in Table 19 in Anybus-CompactCom 40 Software Design Guide for EtherCAT.
    public const byte AbccObjectID = 0xFE;
    
    // Private constants *******************************************************

    private const byte SupportedRevision = 2;
    private const string ObjectName = "Application Data";
    
    // Nested types ************************************************************
    
    private enum CommandCode : byte
    {
        GetInstanceNumberByOrder                = 0x10
    }

    // Public methods **********************************************************

    public ApplicationData() : base (AbccObjectID)
    {
    }
    
    // Protected methods *******************************************************
    
    protected Message HandleGetInstanceNumberByOrder(Message command)
    {
      if(command == null)
      {
        throw new ArgumentNullException(nameof(command));
      }

      // Order is treated as starting at 1
      var order = (ushort) DataTypeConverter.ConvertFromBytes(command.CmdExt, typeof(ushort), true);

      // The position arithmetic is done in int, so order 1 becomes position 0 (the first ADI) and
      // order 0 becomes -1 rather than wrapping to 65535.
      try
      {
        // Ignore the static instance at instance number 0
        var instanceByOrder = GetInstanceByOrder(order - 1);
        var instanceId = instanceByOrder.Id;

        // The found instance's id is sent back as the response data.
        return command.NewResponse(instanceId);        
      }
      catch(ArgumentOutOfRangeException)
      {
        return command.NewErrorResponse(ErrorCode.OutOfRange);
      }
    }

    public void HandleReceivedAdiProcessData(IReadOnlyList<byte> input, ushort instanceId, bool isBigEndian)
    {
        if (input is null)
            throw new ArgumentNullException(nameof(input));

        var adi = Get(instanceId);

        // A null result means the value was accepted. Any other result drops the input silently,
        // and the caller gets no error back.
        if (adi.ValidateValue(input, isBigEndian) == null)
        {
            adi.SetValues(input, isBigEndian);
        }
    }

    public ErrorCode HandleTransmitAdiProcessData(IList<byte> output, ushort instanceId, bool toBigEndian)
    {
        if (output is null)
            throw new ArgumentNullException(nameof(output));

        var adi = Get(instanceId);
        // The ADI's error code is returned unchanged, so the caller decides how to treat a failed
        // read.
        return adi.GetValues(output, toBigEndian);
    }
        
    protected override LocalStatic CreateStatic()
    {
        var builder = new LocalStatic.Builder();
        
        builder.SetNameCallback(() => ObjectName);
        
        builder.SetRevisionCallback(() => SupportedRevision);
                
        builder.SetNumberOfInstancesCallback(NumberOfInstances);

        builder.SetHighestInstanceNoCallback(HighestInstanceNo);

        builder.AddCommandHandler(
            (byte) CommandCode.GetInstanceNumberByOrder,
            this.HandleGetInstanceNumberByOrder
        );
        
        return builder.Build();
    }
}

}
