/*
 * Ties the base library to a root model type so publishing cleanup can run over that type's stored
 * items. CleanupPublishing trims each item's ToDevices list to device ids that still exist in some
 * profile, then saves the context once at the end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using Alessandria.Models.Context;
using Alessandria.Models.Context.Profiles;
using NLog;

namespace Alessandria.Services.Libraries
{
	public abstract class BaseLibrary<RootType> : BaseLibrary where RootType : BaseModel
	{
		public BaseLibrary(ConfigurationService configurationService, Models.Context.Context context, MessageService messageService) : base(configurationService, context, messageService)
		{ }

		/// <summary>
		/// Types with no ToDevices property return at once. If one item fails, the error is logged,
		/// that item stays unchanged, and the other items are still processed.
		/// </summary>
		public override void CleanupPublishing()
		{
			var prop = typeof(RootType).GetProperties().FirstOrDefault(o => o.Name == "ToDevices");
			if (prop == null)
				return;
			
			_log.Info("CleanupPublishing");
			var toProcess = _context.ByType<RootType>();
			var found = _context.Profiles.SelectMany(o => o.Devices).Select(o => o.Id).ToList();
			foreach(var item in toProcess)
			{
				_log.Info($"Working on {item.Id}.");
				try
				{
					var list = (List<string>)prop.GetValue(item);
					list = list.Intersect(found).ToList();
					prop.SetValue(item, list);
				}
				catch(Exception ex)
				{
					_log.Error(ex);
				}
			}
			_context.Save();
			_log.Info("Done CleanupPublishing");
		}
		
	}
}
