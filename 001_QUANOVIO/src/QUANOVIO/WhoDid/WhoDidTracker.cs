/*
 * Stamps non-type elements with who added them and who last changed them, by writing a
 * user-and-time string into two shared text parameters from a dynamic updater. Install hooks
 * Idling and registers the updater when the registry flag is on. SetEnabled and Reset change that
 * flag and register or unregister the updater. On idle, each project document is checked once, and
 * if the two parameters are not bound, EnsureParameters creates them from a temporary shared
 * parameter file and binds them to model categories. The static flags creatingParameters and
 * paused, plus ExportQuiet.Active, keep the updater silent.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Microsoft.Win32;
using QUANOVIO.Shared;
using Resources;
using System;
using System.Collections.Generic;
using System.IO;

namespace QUANOVIO.WhoDid
{
	public static class WhoDidTracker
	{
		private sealed class TrackingUpdater : IUpdater
		{
			private readonly UpdaterId updaterId;

			public TrackingUpdater(AddInId addInId)
			{
				updaterId = new UpdaterId(addInId, new Guid(Strings.cBy()));
			}

			public void Execute(UpdaterData data)
			{
				// These flags are checked on every call, so pausing or disabling takes effect
				// without unregistering. creatingParameters keeps the updater idle while
				// EnsureParameters runs its binding transaction.
				if (!Enabled || creatingParameters || paused || ExportQuiet.Active)
				{
					return;
				}
				Document document = data.GetDocument();
				if (document == null || document.IsFamilyDocument)
				{
					return;
				}
				// The fallback stays in place when Username is null or throws.
				string user = Strings.p();
				try
				{
					user = document.Application.Username ?? Strings.p();
				}
				catch
				{
				}
				// One stamp is built per call, so every element added or changed in the same batch
				// gets identical user and time text.
				string value = $"{user}{Strings.HG()}{DateTime.Now.ToString(Strings.Xn())}{Strings.bA()}";
				foreach (ElementId addedElementId in data.GetAddedElementIds())
				{
					Element element = document.GetElement(addedElementId);
					if (element != null)
					{
						// New elements get both stamps; elements that were only modified get just
						// the modified stamp below.
						SetValue(element, CreatedGuid, value);
						SetValue(element, ModifiedGuid, value);
					}
				}
				foreach (ElementId modifiedElementId in data.GetModifiedElementIds())
				{
					Element modifiedElement = document.GetElement(modifiedElementId);
					if (modifiedElement != null)
					{
						SetValue(modifiedElement, ModifiedGuid, value);
					}
				}
			}

			/// <summary>
			/// Writes only to an existing, writable parameter and skips an equal value, so elements
			/// outside the bound categories or already stamped are left alone. Exceptions are
			/// swallowed so one element cannot stop the rest of the batch.
			/// </summary>
			private static void SetValue(Element element, Guid guid, string value)
			{
				try
				{
					Parameter parameter = element.get_Parameter(guid);
					if (parameter != null && !parameter.IsReadOnly)
					{
						if (parameter.AsString() == value)
						{
							return;
						}
						parameter.Set(value);
					}
				}
				catch
				{
				}
			}

			public UpdaterId GetUpdaterId()
			{
				return updaterId;
			}

			public ChangePriority GetChangePriority()
			{
				return ChangePriority.Annotations;
			}

			public string GetUpdaterName()
			{
				return Strings.Rr();
			}

			public string GetAdditionalInformation()
			{
				return Strings.cBZ();
			}
		}

		private const string RegistryPath = "Software\\QUANOVIO";

		private const string ParamsValueName = "WhoDidParams";

		public const string CreatedName = "Created By";

		public const string ModifiedName = "Last Modified By";

		public static readonly Guid CreatedGuid = new Guid(Strings.Rs());

		public static readonly Guid ModifiedGuid = new Guid(Strings.RT());

		/// <summary>
		/// Null until Enabled first reads the registry; after that, SetEnabled and Reset keep it
		/// current without reading again.
		/// </summary>
		private static bool? enabledCache;

		private static bool creatingParameters;

		private static TrackingUpdater updater;

		private static bool paused;

		/// <summary>
		/// Keys are document hash codes as strings, so each open document gets at most one
		/// parameter check per session.
		/// </summary>
		private static readonly HashSet<string> checkedDocuments = new HashSet<string>();

		private static string lastError;

		private static AddInId addInId;

		public static bool Enabled
		{
			get
			{
				if (enabledCache.HasValue)
				{
					return enabledCache.Value;
				}
				try
				{
					using RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(Strings.RO());
					// Only an integer value of 1 counts as enabled. A missing key, a missing
					// value, another type or a read error all give false.
					enabledCache = (registryKey?.GetValue(Strings.Ro()) is int x) && x == 1;
				}
				catch
				{
					enabledCache = false;
				}
				return enabledCache.Value;
			}
		}

		public static string LastError
		{
			get
			{
				return lastError;
			}
			private set
			{
				lastError = value;
			}
		}

		public static void SetEnabled(bool on)
		{
			try
			{
				using RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(Strings.RO());
				registryKey?.SetValue(Strings.Ro(), on ? 1 : 0);
			}
			catch
			{
			}
			// The cache takes the requested state even if the registry write failed, so the
			// current session follows the request.
			enabledCache = on;
			if (on)
			{
				RegisterUpdater();
			}
			else
			{
				UnregisterUpdater();
			}
		}

		public static void SetPaused(bool on)
		{
			paused = on;
		}

		public static void Reset()
		{
			try
			{
				using RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(Strings.RO(), writable: true);
				registryKey?.DeleteValue(Strings.Ro(), throwOnMissingValue: false);
			}
			catch
			{
			}
			enabledCache = false;
			UnregisterUpdater();
		}

		public static void Install(UIControlledApplication app)
		{
			try
			{
				// addInId must be stored before RegisterUpdater runs, because that method returns
				// early while it is null.
				addInId = app.ActiveAddInId;
				app.Idling += OnIdling;
				if (Enabled)
				{
					RegisterUpdater();
				}
			}
			catch
			{
			}
		}

		private static void RegisterUpdater()
		{
			try
			{
				// Prevents a second registration; updater stays set until UnregisterUpdater clears
				// it.
				if (updater != null || addInId == null)
				{
					return;
				}
				updater = new TrackingUpdater(addInId);
				// Registered as optional, so Revit does not warn about a missing updater when a
				// document is opened without this add-in.
				UpdaterRegistry.RegisterUpdater(updater, isOptional: true);
				// The inverted filter makes the triggers fire for instance elements, never for
				// element types.
				ElementIsElementTypeFilter filter = new ElementIsElementTypeFilter(inverted: true);
				// Each trigger is added in its own try, so a failure on one still leaves the other
				// in place.
				try
				{
					UpdaterRegistry.AddTrigger(updater.GetUpdaterId(), filter, Element.GetChangeTypeElementAddition());
				}
				catch
				{
				}
				try
				{
					UpdaterRegistry.AddTrigger(updater.GetUpdaterId(), filter, Element.GetChangeTypeAny());
				}
				catch
				{
				}
			}
			catch
			{
				// A failed registration clears the field so a later call can try again.
				updater = null;
			}
		}

		private static void UnregisterUpdater()
		{
			try
			{
				if (updater != null)
				{
					UpdaterRegistry.UnregisterUpdater(updater.GetUpdaterId());
				}
			}
			catch
			{
			}
			// Cleared even if unregistering threw, so RegisterUpdater will start afresh.
			updater = null;
		}

		public static void Uninstall()
		{
			UnregisterUpdater();
		}

		private static void OnIdling(object sender, IdlingEventArgs e)
		{
			if (!Enabled)
			{
				return;
			}
			try
			{
				UIApplication uiApplication = sender as UIApplication;
				Document document = uiApplication?.ActiveUIDocument?.Document;
				// IsModifiable means a transaction is already open, and EnsureParameters could not
				// start its own, so the check waits for a later idle call; linked, read-only and
				// family documents are never checked.
				if (document == null || document.IsFamilyDocument || document.IsLinked || document.IsReadOnly || document.IsModifiable)
				{
					return;
				}
				string documentKey = document.GetHashCode().ToString();
				if (checkedDocuments.Contains(documentKey))
				{
					return;
				}
				// The document is marked before the attempt, so one whose parameter creation fails
				// is not retried this session; the failure message is kept in LastError.
				checkedDocuments.Add(documentKey);
				try
				{
					EnsureParameters(document);
					LastError = null;
				}
				catch (Exception ex)
				{
					LastError = ex.Message;
				}
			}
			catch
			{
			}
		}

		private static bool IsBound(Document document, Guid guid)
		{
			SharedParameterElement sharedParameter = SharedParameterElement.Lookup(document, guid);
			if (sharedParameter != null)
			{
				return document.ParameterBindings.Contains(sharedParameter.GetDefinition());
			}
			return false;
		}

		private static void EnsureParameters(Document document)
		{
			// Nothing is done if both parameters are bound; if only one is, both definitions are
			// created and bound again.
			if (IsBound(document, CreatedGuid) && IsBound(document, ModifiedGuid))
			{
				return;
			}
			Autodesk.Revit.ApplicationServices.Application application = document.Application;
			CategorySet categories = application.Create.NewCategorySet();
			foreach (Category category in document.Settings.Categories)
			{
				try
				{
					// Only model categories that accept bound parameters join the set; a category
					// that throws is skipped.
					if (category.CategoryType == CategoryType.Model && category.AllowsBoundParameters)
					{
						categories.Insert(category);
					}
				}
				catch
				{
				}
			}
			string previousFile = null;
			try
			{
				previousFile = application.SharedParametersFilename;
			}
			catch
			{
			}
			// A unique file name under the temp folder keeps separate runs from sharing a file.
			string tempFile = Path.Combine(Path.GetTempPath(), Strings.RP() + Guid.NewGuid().ToString(Strings.Rp()) + Strings.RQ());
			creatingParameters = true;
			try
			{
				// Pointing Revit at a new empty file means the group and definitions are created
				// here with the fixed GUIDs, whatever the user's own shared parameter file holds.
				File.WriteAllText(tempFile, Strings.p());
				application.SharedParametersFilename = tempFile;
				DefinitionGroup group = application.OpenSharedParameterFile().Groups.Create(Strings.cg());
				Definition createdDefinition = group.Definitions.Create(CreateOptions(Strings.Rq(), CreatedGuid));
				Definition modifiedDefinition = group.Definitions.Create(CreateOptions(Strings.RR(), ModifiedGuid));
				using Transaction transaction = new Transaction(document, Strings.Rr());
				// Any exception from the binding or commit reaches OnIdling, which stores its
				// message in LastError.
				transaction.Start();
				Bind(document, createdDefinition, categories);
				Bind(document, modifiedDefinition, categories);
				TxCheck.CommitOrThrow(transaction);
			}
			finally
			{
				// This cleanup runs on success or failure: the updater is released, the user's
				// shared parameter file is restored when it could be read, and the temp file is
				// deleted.
				creatingParameters = false;
				try
				{
					if (previousFile != null)
					{
						application.SharedParametersFilename = previousFile;
					}
				}
				catch
				{
				}
				try
				{
					File.Delete(tempFile);
				}
				catch
				{
				}
			}
		}

		private static ExternalDefinitionCreationOptions CreateOptions(string name, Guid guid)
		{
			// Text parameters carrying the fixed GUIDs, marked not user-modifiable.
			return new ExternalDefinitionCreationOptions(name, SpecTypeId.String.Text)
			{
				GUID = guid,
				UserModifiable = false,
				Description = Strings.RS()
			};
		}

		private static void Bind(Document document, Definition definition, CategorySet categories)
		{
			InstanceBinding binding = document.Application.Create.NewInstanceBinding(categories);
			BindingMap parameterBindings = document.ParameterBindings;
			// Insert returns false when the definition is already bound; ReInsert then replaces
			// that binding with the new category set.
			if (!parameterBindings.Insert(definition, binding, GroupTypeId.IdentityData))
			{
				parameterBindings.ReInsert(definition, binding, GroupTypeId.IdentityData);
			}
		}
	}
}
