using System;
using ProtoBuf;

namespace Eldatix.Mitedor.BrameNia.Tooling.DataModel
{
  [ProtoContract]
  [CompatibilityLevel( CompatibilityLevel.Level300 )]
  public class ImageDescription
  {
    /// <summary>
    /// Unique identifier for image.
    /// </summary>
    [ProtoMember( 1 )]
    public Guid? ImageId { get; set; }

    /// <summary>
    /// Name of picture used for lookups.
    /// </summary>
    [ProtoMember( 2 )]
    public string Name { get; set; }

    /// <summary>
    /// Formatted description of picture.
    /// This can be plain text or a formatted XML similar to the one for point of interest comments.
    /// </summary>
    [ProtoMember( 3 )]
    public string Description { get; set; }

    /// <summary>
    /// File extension for picture.
    /// </summary>
    [ProtoMember( 4 )]
    public string ImageFileExtension { get; set; }

    [ProtoMember( 5 )]
    public TimeSpan? StorageTimestamp { get; set; }

    public TimeSpan? Timestamp { get; set; }

    public static ImageDescription CreateNew()
    {
      return new ImageDescription { ImageId = Guid.NewGuid() };
    }

    private ImageDescription()
    {
    }

    [ProtoMember( 6 )]
    public Guid? DataSeriesId { get; set; }

    [ProtoMember( 7 )]
    public Guid? ImagePurposeId { get; set; }

    [ProtoMember( 8 )]
    public DateTime? ImageTakenTime { get; set; }

    [ProtoMember( 9 )]
    public DateTime? ImageAddedTime { get; set; }

    public bool IsModified { get; set; }
  }
}
