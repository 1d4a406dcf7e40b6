// Stand-in for IBM.Data.Informix's IfxType (the Informix client, not served here): the members that MessageManager
// names. The Connection stand-in runs on PostgreSQL, where each parameter's own value picks its type.
namespace IBM.Data.Informix
{
    public enum IfxType
    {
        Char,
        Boolean
    }
}
