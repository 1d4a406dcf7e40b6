namespace MessageArchiverCli
{
    //the messages database of GlobalItems.MessagesDb: nothing in this program calls a member of it yet
    public class SqliteDbFunctions
    {
    }
}
