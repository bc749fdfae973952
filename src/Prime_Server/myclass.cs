/*
 * Holds three public string fields, id, title and content, with no behavior.
 */
namespace Prime_Server
{
    public class myclass
	{
		public string id;
		public string title;
		public string content;
	}
}
