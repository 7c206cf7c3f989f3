/*
 * Stores data-protection key XML as XmlKey documents and loads all of them back, once a document
 * store has been supplied. Until InitializeDocumentStore is called, loads return an empty
 * collection and stores are dropped with only a debug message. Keys created before initialization
 * are therefore not persisted.
 */
using Microsoft.AspNetCore.DataProtection.Repositories;
using Seq.Data;
using Seq.Data.Security;
using Seq.Metastore;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Seq.Server.Web.Security;

// Trivial IXmlRepository implementation used to store shared DataProtection key material in the main store.
class DocumentStoreXmlRepository : IXmlRepository
{
	/// <summary>
	/// Volatile, so a store set on one thread is seen by threads reading it in GetAllElements or
	/// StoreElement.
	/// </summary>
	volatile DocumentStore? _documentStore;

	public void InitializeDocumentStore(DocumentStore documentStore)
	{
		// Initializing again with the same store is allowed; only a different store is rejected.
		if (_documentStore != null && documentStore != _documentStore)
		{
			throw new NotSupportedException("Document store cannot be reinitialized to a different value.");
		}

		_documentStore = documentStore;
	}

	public IReadOnlyCollection<XElement> GetAllElements()
	{
		if (_documentStore == null)
		{
			Log.Debug("Skipping XML key loading; the data protection repository hasn't been fully initialized yet");
			return Array.Empty<XElement>();
		}

		using var session = _documentStore.BeginSession();
		var allKeys = session.LoadAll<XmlKey>().ToList();
		var result = new List<XElement>(allKeys.Count);
		foreach (var key in allKeys)
		{
			Log.Information("Loaded key {XmlKeyId} with friendly name {FriendlyName}", key.Id, key.FriendlyName);
			// Each stored string is parsed back into XML. A document that is not well-formed makes
			// XElement.Parse throw, and that stops the whole load.
			result.Add(XElement.Parse(key.Element));
		}

		return result;
	}

	public void StoreElement(XElement element, string? friendlyName)
	{
		if (element == null)
		{
			throw new ArgumentNullException(nameof(element));
		}

		if (_documentStore == null)
		{
			Log.Debug("Skipping XML key storage; the data protection repository hasn't been fully initialized yet");
			return;
		}

		// A missing friendly name is recorded as "<not supplied>".
		friendlyName = friendlyName ?? "<not supplied>";

		using var session = _documentStore.BeginSession();
		Log.Information("Storing new key {FriendlyName}", friendlyName);
		// With formatting disabled, the XML is stored without added whitespace or indentation.
		session.Create(new XmlKey { Element = element.ToString(SaveOptions.DisableFormatting), FriendlyName = friendlyName });
	}
}
