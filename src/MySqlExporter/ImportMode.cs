/*
 * Declares an enum of three import modes with no attached behavior.
 */
namespace MySqlExporter
{
    public enum ImportMode
    {
        /// <summary>
        /// Value 0, so default(ImportMode) and unset fields mean Replace.
        /// </summary>
        Replace,

        Upsert,

        InsertNew
    }
}
