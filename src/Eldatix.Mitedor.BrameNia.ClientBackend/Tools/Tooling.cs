using System.Collections.Generic;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording.Dto;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Tools
{
    /// <summary>
    /// A tool of the ModuleEx or SimulEx kind (see <see cref="AppFeature"/>), which a tool collection holds.
    /// </summary>
    public interface ITooling
    {
        string Name { get; }

        ToolDto ToToolDto();
    }

    /// <summary>A ModuleEx tool; its name starts with <see cref="Id"/>.</summary>
    public class Module(string name) : ITooling
    {
        public const string Id = "ModuleEx";

        public string Name { get; } = name;

        public ToolDto ToToolDto() => new() { Name = Name, ToolType = Id };
    }

    /// <summary>A SimulEx tool; its name starts with <see cref="Id"/>.</summary>
    public class Simul(string name) : ITooling
    {
        public const string Id = "SimulEx";

        public string Name { get; } = name;

        public ToolDto ToToolDto() => new() { Name = Name, ToolType = Id };
    }

    public interface IToolCollection<TTool> : IList<TTool>
        where TTool : ITooling
    {
        string Name { get; }

        ToolCollectionDto ToToolCollectionDto();
    }
}

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Recording.Dto
{
    public class ToolDto
    {
        public string Name { get; set; } = string.Empty;

        public string ToolType { get; set; } = string.Empty;
    }

    public class ToolCollectionDto
    {
        public string Name { get; set; } = string.Empty;

        public List<ToolDto> Tools { get; } = [];
    }
}
