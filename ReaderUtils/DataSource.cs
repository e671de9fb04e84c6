/*
 * Holds a data source's numeric ID, short name, full name and custom ID.
 */
namespace ReaderUtils
{
    public class DataSource
    {
        public int Id { get; set; }
        public string ShortName { get; set; }
        public string Name { get; set; }
        public string CustomId { get; set; }

    }
}
