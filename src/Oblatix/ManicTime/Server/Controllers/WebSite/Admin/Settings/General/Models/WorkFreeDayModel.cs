/*
 * Converts a named work-free day into a model with a full DateTime, for sending to the page.
 */
using System;
using Oblatix.ManicTime.Server.WorkFreeDays;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General.Models
{
	public record WorkFreeDayModel(DateTime Date, string Name)
	{
		/// <summary>
		/// A null input gives a null model. Otherwise the date is set to midnight, since
		/// TimeOnly.MinValue is the start of the day.
		/// </summary>
		public static WorkFreeDayModel Create(WorkDayWithName workFreeDay)
		{
			if (workFreeDay == null)
			{
				return null;
			}

			return new(
				workFreeDay.Date.ToDateTime(TimeOnly.MinValue),
				workFreeDay.Name);
		}
	}
}
