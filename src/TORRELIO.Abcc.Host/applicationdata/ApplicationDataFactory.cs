using TORRELIO.Abcc.Host.enums;
using System;

namespace TORRELIO.Abcc.Host.applicationdata
{

public static class ApplicationDataFactory
{
    /*
    * This factory method creates an ApplicationDataInstance that produces/consumes data of
    * CIP type BOOL.
    *
    * The Anybus ComCom takes care of all conversion between endianness
    * on supported protocols (see ABCC_SetApplicationDataTransferCallback ) 
    * for more details.
    */
    public static ApplicationDataInstance<bool> NewBoolInstance(ushort id, byte count = 1, string? name = null, bool isReadOnly = false)
    {
        if(id < 1)
        {
            throw new ArgumentException("ID 0 is reserved for the static instance, i.e. the ABCC object itself, and cannot be used by ADI:s.");
        }

        var builder = new ApplicationDataInstance<bool>.Builder();

        builder.SetId(id);
        builder.SetName(name);
        builder.SetNumberOfElements(count);
        builder.SetDataType(DataType.Bool);
        builder.SetMaxValue(true);
        builder.SetMinValue(false);

        if (isReadOnly == false)
        {
            builder.SetProcessDataParser((input, bigEndian) => TORRELIO.Common.Converter.ToBool(input), true);
        }

        builder.SetProcessDataRenderer((output, value, bigEndian) => TORRELIO.Common.Converter.GetBytes(output, value), true);

        return builder.Build();
    }

    /*
    * This factory method creates an ApplicationDataInstance that produces/consumes data of
    * CIP type DINT.
    *
    * The Anybus ComCom takes care of all conversion between endianness
    * on supported protocols (see ABCC_SetApplicationDataTransferCallback )
    * for more details.
    */
    public static ApplicationDataInstance<int> NewIntInstance(ushort id, byte count = 1, string? name = null, bool isReadOnly = false)
    {
        if(id < 1)
        {
            throw new ArgumentException("ID 0 is reserved for the static instance, i.e. the ABCC object itself, and cannot be used by ADI:s.");
        }

        var builder = new ApplicationDataInstance<int>.Builder();

        builder.SetId(id);
        builder.SetName(name);
        builder.SetNumberOfElements(count);
        builder.SetDataType(DataType.SInt32);
        builder.SetMaxValue(int.MaxValue);
        builder.SetMinValue(int.MinValue);

        if (isReadOnly == false)
        {
            builder.SetProcessDataParser(TORRELIO.Common.Converter.ToInt32, true);
        }

        builder.SetProcessDataRenderer(TORRELIO.Common.Converter.GetBytes, true);

        return builder.Build();
    }

    /*
    * This factory method creates an ApplicationDataInstance that produces/consumes data of
    * CIP type INT.
    *
    * The Anybus ComCom takes care of all conversion between endianness
    * on supported protocols (see ABCC_SetApplicationDataTransferCallback )
    * for more details.
    */
    public static ApplicationDataInstance<short> NewShortInstance(ushort id, byte count = 1, string? name = null, bool isReadOnly = false)
    {
        if(id < 1)
        {
            throw new ArgumentException("ID 0 is reserved for the static instance, i.e. the ABCC object itself, and cannot be used by ADI:s.");
        }

        var builder = new ApplicationDataInstance<short>.Builder();

        builder.SetId(id);
        builder.SetName(name);
        builder.SetNumberOfElements(count);
        builder.SetDataType(DataType.SInt16);
        builder.SetMaxValue(short.MaxValue);
        builder.SetMinValue(short.MinValue);

        if (isReadOnly == false)
        {
            builder.SetProcessDataParser(TORRELIO.Common.Converter.ToInt16, true);
        }

        builder.SetProcessDataRenderer(TORRELIO.Common.Converter.GetBytes, true);

        return builder.Build();
    }

    /*
    * This factory method creates an ApplicationDataInstance that produces/consumes data of
    * CIP type STRING.
    *
    * The last (highest) value for attribute 10h will be automatically calculated when
    * all attributes have been set.
    */
    public static ApplicationDataInstance<string> NewStringInstance(ushort id, string? name = null, bool isReadOnly = false)
    {
        if(id < 1)
        {
            throw new ArgumentException("ID 0 is reserved for the static instance, i.e. the ABCC object itself, and cannot be used by ADI:s.");
        }

        var builder = new ApplicationDataInstance<string>.Builder();
        
        builder.SetId(id);
        builder.SetName(name);
        builder.SetNumberOfElements(1);
        builder.SetDataType(DataType.Char);

        if (isReadOnly == false)
        {
            builder.SetProcessDataParser((input, bigEndian) => TORRELIO.Common.Converter.ToString(input), false);
        }

        builder.SetProcessDataRenderer((output, value, bigEndian) => TORRELIO.Common.Converter.GetBytes(output, value), false);

        return builder.Build();
    }

    /*
    * This factory method creates an ApplicationDataInstance that produces/consumes data of
    * CIP type USINT.
    *
    * The Anybus ComCom takes care of all conversion between endianness
    * on supported protocols (see ABCC_SetApplicationDataTransferCallback )
    * for more details.
    */
    public static ApplicationDataInstance<byte> NewUnsignedByteInstance(ushort id, byte count = 1, string? name = null, bool isReadOnly = false)
    {
        if(id < 1)
        {
            throw new ArgumentException("ID 0 is reserved for the static instance, i.e. the ABCC object itself, and cannot be used by ADI:s.");
        }
        
        var builder = new ApplicationDataInstance<byte>.Builder();

        builder.SetId(id);
        builder.SetName(name);
        builder.SetNumberOfElements(count);
        builder.SetDataType(DataType.UInt8);
        builder.SetMaxValue(byte.MaxValue);
        builder.SetMinValue(byte.MinValue);

        if (isReadOnly == false)
        {
            builder.SetProcessDataParser((input, bigEndian) => TORRELIO.Common.Converter.ToUInt8(input), true);
        }
  
        builder.SetProcessDataRenderer((output, value, bigEndian) => TORRELIO.Common.Converter.GetBytes(output, value), true); 

        return builder.Build();
    }

    /*
    * This factory method creates an ApplicationDataInstance that produces/consumes data of
    * CIP type UINT.
    *
    * The Anybus ComCom takes care of all conversion between endianness
    * on supported protocols (see ABCC_SetApplicationDataTransferCallback )
    * for more details.
    */
    public static ApplicationDataInstance<ushort> NewUnsignedShortInstance(ushort id, byte count = 1, string? name = null, bool isReadOnly = false)
    {
        if(id < 1)
        {
            throw new ArgumentException("ID 0 is reserved for the static instance, i.e. the ABCC object itself, and cannot be used by ADI:s.");
        }
        
        var builder = new ApplicationDataInstance<ushort>.Builder();

        builder.SetId(id);
        builder.SetName(name);
        builder.SetNumberOfElements(count);
        builder.SetDataType(DataType.UInt16);
        builder.SetMaxValue(ushort.MaxValue);
        builder.SetMinValue(ushort.MinValue);

        if (isReadOnly == false)
        {
            builder.SetProcessDataParser(TORRELIO.Common.Converter.ToUInt16, true);
        }

        builder.SetProcessDataRenderer(TORRELIO.Common.Converter.GetBytes, true);

        return builder.Build();
    }

    /*
    * This factory method creates an ApplicationDataInstance that produces/consumes data of
    * CIP type UDINT.
    *
    * The Anybus ComCom takes care of all conversion between endianness
    * on supported protocols (see ABCC_SetApplicationDataTransferCallback )
    * for more details.
    */
    public static ApplicationDataInstance<uint> NewUnsignedIntInstance(ushort id, byte count = 1, string? name = null, bool isReadOnly = false)
    {
        if(id < 1)
        {
            throw new ArgumentException("ID 0 is reserved for the static instance, i.e. the ABCC object itself, and cannot be used by ADI:s.");
        }
        
        var builder = new ApplicationDataInstance<uint>.Builder();

        builder.SetId(id);
        builder.SetName(name);
        builder.SetNumberOfElements(count);
        builder.SetDataType(DataType.UInt32);
        builder.SetMaxValue(uint.MaxValue);
        builder.SetMinValue(uint.MinValue);

        if (isReadOnly == false)
        {
            builder.SetProcessDataParser(TORRELIO.Common.Converter.ToUInt32, true);
        }

        builder.SetProcessDataRenderer(TORRELIO.Common.Converter.GetBytes, true);

        return builder.Build();
    }
}
}
