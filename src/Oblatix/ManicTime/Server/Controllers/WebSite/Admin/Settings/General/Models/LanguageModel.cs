/*
 * Pairs a language's short name with its long name.
 */
using System.Web;


namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General.Models
{
	public class LanguageModel
	{
		public string ShortName { get; init; }
		public string LongName { get; init; }
	}
}
