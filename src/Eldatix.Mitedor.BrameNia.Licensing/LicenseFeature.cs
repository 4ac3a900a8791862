/*
 * Describes one licensed feature; equality and hash code use only Id, so Name is ignored and two
 * features whose Ids are both null compare equal.
 */
using System;

namespace Eldatix.Mitedor.BrameNia.Licensing
{
    public class LicenseFeature
    {
        public int? Id { get; set; }
        public string Name { get; set; }
        public override bool Equals(object obj)
        {
            if(!(obj is LicenseFeature item))
            {
                return false;
            }
            return Id.Equals(item.Id);
        }
        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
    }
}
