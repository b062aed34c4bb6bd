/*
 * Names the five regional hubs a vehicle lookup can be dispatched to.
 */
namespace CarInfo.Models
{
    public enum HubType { Punjab, Sindh, KPK, Islamabad, Gilgit }
}
