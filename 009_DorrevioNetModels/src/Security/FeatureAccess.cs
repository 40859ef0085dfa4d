/*
 * Feature permission keyed by id, which is cast to FEATURE. ToString, hash and equality all follow
 * that feature, so equal ids give equal objects; 101 shows as StartBackup, and an undefined 999
 * shows as 999.
 */
using System;

namespace Dorrevio.Net.Models.Security
{
  [Serializable]
  public class FeatureAccess
  {
    public int FeatureID { get; set; }

    public FEATURE Feature { get { return (FEATURE)FeatureID; } }

    //Empty constructor for serialization purposes
    public FeatureAccess() { }

    public FeatureAccess(int featureID)
    {
      FeatureID = featureID;
    }

    public override string ToString()
    {
      return Feature.ToString();
    }

    public override int GetHashCode()
    {
      return ToString().GetHashCode();
    }

    public override bool Equals(Object obj)
    {
      return ((obj is FeatureAccess) && (Feature == ((FeatureAccess)obj).Feature));
    }
  }
}
