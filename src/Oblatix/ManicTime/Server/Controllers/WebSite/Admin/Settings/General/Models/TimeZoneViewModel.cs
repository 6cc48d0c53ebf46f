/*
 * Describes one selectable time zone by id and display name. SystemDefault builds the entry for
 * the server's own zone, and its id is the SystemDefaultTimeZoneId constant.
 */
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.TimeProviders;
using System;
using System.Collections.Generic;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General.Models
{
	public record TimeZoneViewModel(string Id, string DisplayName)
	{
		public const string SystemDefaultTimeZoneId = "";

		/// <summary>
		/// The display name is the translated "system" label in parentheses, a space, then the
		/// display name of the system clock's current time zone.
		/// </summary>
		public static TimeZoneViewModel SystemDefault(Translation translation)
		{
			return new(
				SystemDefaultTimeZoneId,
				$"({translation.Mapper.GetValueOrDefault("administration.general.system")})" +
				$" {Clock.System.TimeZone().DisplayName}");
		}
	}
}
