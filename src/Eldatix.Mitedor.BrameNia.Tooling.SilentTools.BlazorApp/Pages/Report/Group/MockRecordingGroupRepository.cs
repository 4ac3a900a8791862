/*
 * Keeps recording groups in an in-memory list guarded by one lock, so each method reads or changes
 * the list and the groups' record-id collections only while holding it. Every method returns an
 * already completed Task. Returned groups are the stored objects themselves, so a caller that
 * edits a returned group edits the stored one. AddRecordToGroupAsync first strips the record from
 * every group, whereas MoveRecordToGroupAsync only takes it out of the named source group.
 */
using LiteDB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report.Group;

public class MockRecordingGroupRepository : IRecordingGroupRepository
{
    /// <summary>
    /// Lookups by id scan this list in order and take the first match.
    /// </summary>
    private readonly List<RecordingGroup> _groups = new List<RecordingGroup>();
    private readonly object _lock = new object();

    public Task<List<RecordingGroup>> GetAllGroupsAsync()
    {
        lock (_lock)
        {
            // ToList hands the caller a new list, so later saves or deletes do not alter it,
            // though the group objects inside are shared.
            return Task.FromResult(_groups.ToList());
        }
    }

    public Task<RecordingGroup> GetGroupByIdAsync(Guid groupId)
    {
        lock (_lock)
        {
            return Task.FromResult(_groups.FirstOrDefault(g => g.Id == groupId));
        }
    }

    public Task<RecordingGroup> SaveGroupAsync(RecordingGroup group)
    {
        lock (_lock)
        {
            // An existing id is replaced at its current position; an unknown id is appended at the
            // end.
            var index = _groups.FindIndex(g => g.Id == group.Id);
            if (index >= 0)
            {
                _groups[index] = group;
            }
            else
            {
                _groups.Add(group);
            }

            return Task.FromResult(group);
        }
    }

    public Task<bool> DeleteGroupAsync(Guid groupId)
    {
        lock (_lock)
        {
            var group = _groups.FirstOrDefault(g => g.Id == groupId);
            if (group != null)
            {
                _groups.Remove(group);
                return Task.FromResult(true);
            }
            return Task.FromResult(false);
        }
    }

    public Task<bool> AddRecordToGroupAsync(Guid groupId, Guid recordId)
    {
        lock (_lock)
        {
            var group = _groups.FirstOrDefault(g => g.Id == groupId);
            // Returns false and changes nothing when the group is missing or already holds the
            // record.
            if (group != null && !group.RecordIds.Contains(recordId))
            {
                // Remove from all other groups first
                RemoveRecordFromAllGroups(recordId);

                // Add to new group
                group.RecordIds.Add(recordId);
                return Task.FromResult(true);
            }
            return Task.FromResult(false);
        }
    }

    public Task<bool> RemoveRecordFromGroupAsync(Guid groupId, Guid recordId)
    {
        lock (_lock)
        {
            var group = _groups.FirstOrDefault(g => g.Id == groupId);
            if (group != null)
            {
                return Task.FromResult(group.RecordIds.Remove(recordId));
            }
            return Task.FromResult(false);
        }
    }

    public Task<RecordingGroup> GetGroupContainingRecordAsync(Guid recordId)
    {
        lock (_lock)
        {
            // Returns the first group in list order that holds the record, or null when none does.
            return Task.FromResult(_groups.FirstOrDefault(g => g.RecordIds.Contains(recordId)));
        }
    }

    public Task<bool> MoveRecordToGroupAsync(Guid recordId, Guid fromGroupId, Guid toGroupId)
    {
        lock (_lock)
        {
            var fromGroup = _groups.FirstOrDefault(g => g.Id == fromGroupId);
            var toGroup = _groups.FirstOrDefault(g => g.Id == toGroupId);

            // Succeeds only when both groups exist and the source holds the record, and returns
            // true even when the target already had it. With equal source and target ids, the
            // record is removed and then added again to that same group.
            if (fromGroup != null && toGroup != null && fromGroup.RecordIds.Contains(recordId))
            {
                // Remove from source group
                fromGroup.RecordIds.Remove(recordId);

                // Add to target group if not already there
                if (!toGroup.RecordIds.Contains(recordId))
                {
                    toGroup.RecordIds.Add(recordId);
                }

                return Task.FromResult(true);
            }
            return Task.FromResult(false);
        }
    }

    private void RemoveRecordFromAllGroups(Guid recordId)
    {
        foreach (var group in _groups)
        {
            group.RecordIds.Remove(recordId);
        }
    }
}
