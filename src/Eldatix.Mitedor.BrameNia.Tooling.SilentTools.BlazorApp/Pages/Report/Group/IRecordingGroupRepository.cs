using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report.Group
{
    /// <summary>
    /// Interface for repository operations related to recording groups.
    /// </summary>
    public interface IRecordingGroupRepository
    {
        /// <summary>
        /// Gets all recording groups.
        /// </summary>
        /// <returns>A list of all recording groups.</returns>
        Task<List<RecordingGroup>> GetAllGroupsAsync();

        /// <summary>
        /// Gets a recording group by its unique identifier.
        /// </summary>
        /// <param name="groupId">The unique identifier of the group.</param>
        /// <returns>The requested recording group, or null if not found.</returns>
        Task<RecordingGroup> GetGroupByIdAsync(Guid groupId);

        /// <summary>
        /// Saves a recording group (creates new or updates existing).
        /// </summary>
        /// <param name="group">The recording group to save.</param>
        /// <returns>The saved recording group.</returns>
        Task<RecordingGroup> SaveGroupAsync(RecordingGroup group);

        /// <summary>
        /// Deletes a recording group.
        /// </summary>
        /// <param name="groupId">The unique identifier of the group to delete.</param>
        /// <returns>True if the group was deleted, false if it wasn't found.</returns>
        Task<bool> DeleteGroupAsync(Guid groupId);

        /// <summary>
        /// Adds a recording to a group.
        /// </summary>
        /// <param name="groupId">The unique identifier of the group.</param>
        /// <param name="recordId">The unique identifier of the recording.</param>
        /// <returns>True if the recording was added, false if the group wasn't found.</returns>
        Task<bool> AddRecordToGroupAsync(Guid groupId, Guid recordId);

        /// <summary>
        /// Removes a recording from a group.
        /// </summary>
        /// <param name="groupId">The unique identifier of the group.</param>
        /// <param name="recordId">The unique identifier of the recording.</param>
        /// <returns>True if the recording was removed, false if the group or recording wasn't found.</returns>
        Task<bool> RemoveRecordFromGroupAsync(Guid groupId, Guid recordId);

        /// <summary>
        /// Gets the group that contains a specific recording.
        /// </summary>
        /// <param name="recordId">The unique identifier of the recording.</param>
        /// <returns>The group containing the recording, or null if no group contains it.</returns>
        Task<RecordingGroup> GetGroupContainingRecordAsync(Guid recordId);

        /// <summary>
        /// Moves a recording from one group to another.
        /// </summary>
        /// <param name="recordId">The unique identifier of the recording.</param>
        /// <param name="fromGroupId">The unique identifier of the source group.</param>
        /// <param name="toGroupId">The unique identifier of the target group.</param>
        Task<bool> MoveRecordToGroupAsync(Guid recordId, Guid fromGroupId, Guid toGroupId);
    }
}
