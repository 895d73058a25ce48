/*
 * Callback passed to Select; its ref flags choose adding the entry and parsing children or
 * properties.
 */
namespace DaldeVia.Data
{
    public delegate void SelectCallBack(IDataEntry entry, ref bool add_result, ref bool parse_childs, ref bool parse_properties);
}
