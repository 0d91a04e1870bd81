/// <summary>
/// Maps each ErrorCode to a MessageDescriptor that carries the text-resource keys, format
/// arguments, icon, help topic and retry count for one error. The static constructor builds the
/// whole table once, partly by hand and partly through CreateDeviceError and CreateMiscError;
/// entries from one helper share a message key and differ only in their single argument. GetMessage
/// returns the stored descriptor for a mapped code and builds a generic one for any other code,
/// with that code as its argument. Title and Message turn keys into text through TextResources2
/// each time they are read, and fall back to custom strings when no key is set.
/// </summary>
internal static class MessageCatalog
{
	/// <summary>
	/// Holds one error's display data. The public fields are plain storage, while Title and Message
	/// choose between resource keys and custom text at read time, so changing a key on a descriptor
	/// changes the text it yields afterwards.
	/// </summary>
	public sealed class MessageDescriptor
	{
		public string titleKey;

		public string messageKey;

		/// <summary>
		/// Format values for messageKey; when this is null or empty, the key's text is returned
		/// unformatted.
		/// </summary>
		public object[] arguments;

		/// <summary>
		/// Read by Title only when titleKey is null or empty.
		/// </summary>
		private string customTitle;

		/// <summary>
		/// Read by Message only when messageKey is null or empty; the Message setter writes here,
		/// never to messageKey.
		/// </summary>
		private string customMessage;

		public System.Windows.Forms.MessageBoxIcon icon;

		public string helpTopic;

		/// <summary>
		/// Every descriptor built here sets 5, except the table entry for code 16, which sets 30.
		/// </summary>
		public int retries;

		/// <summary>
		/// Prefers the resource text for titleKey and returns customTitle only when titleKey is
		/// null or empty. Assigning Title therefore changes nothing visible on a descriptor that
		/// has a titleKey, and every entry built here sets one.
		/// </summary>
		public string Title
		{
			get
			{
				if (!string.IsNullOrEmpty(titleKey))
				{
					return TextResources2.GetText(titleKey);
				}
				return customTitle;
			}
			set
			{
				customTitle = value;
			}
		}

		/// <summary>
		/// Resolves in three steps. With no messageKey, the string given to the setter is returned
		/// as is, or null if none was set. With a key but no arguments, the plain resource text is
		/// returned. Otherwise the key's text is formatted with the arguments, so a device entry
		/// built with detail D yields the shared device text with D filled in.
		/// </summary>
		public string Message
		{
			get
			{
				if (string.IsNullOrEmpty(messageKey))
				{
					return customMessage;
				}
				if (arguments == null || arguments.Length == 0)
				{
					return TextResources2.GetText(messageKey);
				}
				return TextResources2.GetFormattedText(messageKey, arguments);
			}
			set
			{
				customMessage = value;
			}
		}
	}

	/// <summary>
	/// Filled by the static constructor and not written again by this class. Its descriptors are
	/// shared, so every GetMessage call for a mapped code returns the same instance.
	/// </summary>
	private static readonly System.Collections.Generic.Dictionary<ErrorCode, MessageCatalog.MessageDescriptor> descriptors;

	/// <summary>
	/// Runs once, before MessageCatalog is first used. Every entry calls
	/// StringDecoder2.ResolveString, so an exception from any of those calls makes the type
	/// initializer fail, and each later access to MessageCatalog then throws
	/// TypeInitializationException.
	/// </summary>
	static MessageCatalog()
	{
		// Entries are stored through the indexer rather than Add, so a code that is assigned twice
		// keeps its later descriptor instead of throwing.
		System.Collections.Generic.Dictionary<ErrorCode, MessageCatalog.MessageDescriptor> dictionary = new System.Collections.Generic.Dictionary<ErrorCode, MessageCatalog.MessageDescriptor>();
		dictionary[(ErrorCode)0] = new MessageCatalog.MessageDescriptor
		{
			titleKey = StringDecoder2.ResolveString(1901934726),
			messageKey = StringDecoder2.ResolveString(1901934655),
			icon = System.Windows.Forms.MessageBoxIcon.Hand,
			helpTopic = StringDecoder2.ResolveString(1901973705),
			retries = 5
		};
		dictionary[(ErrorCode)1] = new MessageCatalog.MessageDescriptor
		{
			titleKey = StringDecoder2.ResolveString(1901934726),
			messageKey = StringDecoder2.ResolveString(1901935079),
			icon = System.Windows.Forms.MessageBoxIcon.Hand,
			helpTopic = StringDecoder2.ResolveString(1901973705),
			retries = 5
		};
		dictionary[(ErrorCode)2] = new MessageCatalog.MessageDescriptor
		{
			titleKey = StringDecoder2.ResolveString(1901935415),
			messageKey = StringDecoder2.ResolveString(1901936213),
			icon = System.Windows.Forms.MessageBoxIcon.Exclamation,
			helpTopic = StringDecoder2.ResolveString(1901973705),
			retries = 5
		};
		dictionary[(ErrorCode)3] = new MessageCatalog.MessageDescriptor
		{
			titleKey = StringDecoder2.ResolveString(1901934726),
			messageKey = StringDecoder2.ResolveString(1901936253),
			icon = System.Windows.Forms.MessageBoxIcon.Hand,
			helpTopic = StringDecoder2.ResolveString(1901975913),
			retries = 5
		};
		dictionary[(ErrorCode)4] = new MessageCatalog.MessageDescriptor
		{
			titleKey = StringDecoder2.ResolveString(1901935415),
			messageKey = StringDecoder2.ResolveString(1901936440),
			icon = System.Windows.Forms.MessageBoxIcon.Exclamation,
			helpTopic = StringDecoder2.ResolveString(1901927610),
			retries = 5
		};
		dictionary[(ErrorCode)5] = new MessageCatalog.MessageDescriptor
		{
			titleKey = StringDecoder2.ResolveString(1901935415),
			messageKey = StringDecoder2.ResolveString(1901935832),
			icon = System.Windows.Forms.MessageBoxIcon.Exclamation,
			helpTopic = StringDecoder2.ResolveString(1901927610),
			retries = 5
		};
		dictionary[(ErrorCode)6] = new MessageCatalog.MessageDescriptor
		{
			titleKey = StringDecoder2.ResolveString(1901935415),
			messageKey = StringDecoder2.ResolveString(1901935728),
			icon = System.Windows.Forms.MessageBoxIcon.Hand,
			helpTopic = StringDecoder2.ResolveString(1901927610),
			retries = 5
		};
		dictionary[(ErrorCode)7] = new MessageCatalog.MessageDescriptor
		{
			titleKey = StringDecoder2.ResolveString(1901935415),
			messageKey = StringDecoder2.ResolveString(1901936101),
			icon = System.Windows.Forms.MessageBoxIcon.Hand,
			helpTopic = StringDecoder2.ResolveString(1901973705),
			retries = 5
		};
		dictionary[(ErrorCode)8] = new MessageCatalog.MessageDescriptor
		{
			titleKey = StringDecoder2.ResolveString(1901935415),
			messageKey = StringDecoder2.ResolveString(1901935958),
			icon = System.Windows.Forms.MessageBoxIcon.Hand,
			helpTopic = StringDecoder2.ResolveString(1901973705),
			retries = 5
		};
		dictionary[(ErrorCode)9] = new MessageCatalog.MessageDescriptor
		{
			titleKey = StringDecoder2.ResolveString(1901935415),
			messageKey = StringDecoder2.ResolveString(1901935985),
			icon = System.Windows.Forms.MessageBoxIcon.Hand,
			helpTopic = StringDecoder2.ResolveString(1901927610),
			retries = 5
		};
		dictionary[(ErrorCode)10] = new MessageCatalog.MessageDescriptor
		{
			titleKey = StringDecoder2.ResolveString(1901935415),
			messageKey = StringDecoder2.ResolveString(1901929203),
			icon = System.Windows.Forms.MessageBoxIcon.Hand,
			helpTopic = StringDecoder2.ResolveString(1901927610),
			retries = 5
		};
		// Setting Message to null leaves both messageKey and customMessage null, so this entry's
		// Message reads as null until a caller assigns one. Codes 12, 20, 34, 39 to 42 and 44 are
		// built the same way.
		dictionary[(ErrorCode)11] = new MessageCatalog.MessageDescriptor
		{
			titleKey = StringDecoder2.ResolveString(1901935415),
			Message = null,
			icon = System.Windows.Forms.MessageBoxIcon.Hand,
			helpTopic = StringDecoder2.ResolveString(1901975913),
			retries = 5
		};
		dictionary[(ErrorCode)12] = new MessageCatalog.MessageDescriptor
		{
			titleKey = StringDecoder2.ResolveString(1901935415),
			Message = null,
			icon = System.Windows.Forms.MessageBoxIcon.Hand,
			helpTopic = StringDecoder2.ResolveString(1901975913),
			retries = 5
		};
		dictionary[(ErrorCode)13] = new MessageCatalog.MessageDescriptor
		{
			titleKey = StringDecoder2.ResolveString(1901935415),
			messageKey = StringDecoder2.ResolveString(1901928680),
			icon = System.Windows.Forms.MessageBoxIcon.Exclamation,
			helpTopic = StringDecoder2.ResolveString(1901927625),
			retries = 5
		};
		dictionary[(ErrorCode)14] = new MessageCatalog.MessageDescriptor
		{
			titleKey = StringDecoder2.ResolveString(1901935415),
			messageKey = StringDecoder2.ResolveString(1901928933),
			icon = System.Windows.Forms.MessageBoxIcon.Exclamation,
			helpTopic = StringDecoder2.ResolveString(1901927625),
			retries = 5
		};
		dictionary[(ErrorCode)15] = new MessageCatalog.MessageDescriptor
		{
			titleKey = StringDecoder2.ResolveString(1901934808),
			messageKey = StringDecoder2.ResolveString(1901930202),
			icon = System.Windows.Forms.MessageBoxIcon.Hand,
			helpTopic = StringDecoder2.ResolveString(1901927625),
			retries = 5
		};
		// The only table entry with 30 retries instead of 5.
		dictionary[(ErrorCode)16] = new MessageCatalog.MessageDescriptor
		{
			titleKey = StringDecoder2.ResolveString(1901935415),
			messageKey = StringDecoder2.ResolveString(1901930297),
			icon = System.Windows.Forms.MessageBoxIcon.Exclamation,
			helpTopic = StringDecoder2.ResolveString(1901927635),
			retries = 30
		};
		dictionary[(ErrorCode)17] = new MessageCatalog.MessageDescriptor
		{
			titleKey = StringDecoder2.ResolveString(1901934726),
			messageKey = StringDecoder2.ResolveString(1901929359),
			icon = System.Windows.Forms.MessageBoxIcon.Hand,
			helpTopic = StringDecoder2.ResolveString(1901927625),
			retries = 5
		};
		dictionary[(ErrorCode)18] = new MessageCatalog.MessageDescriptor
		{
			titleKey = StringDecoder2.ResolveString(1901935415),
			messageKey = StringDecoder2.ResolveString(1901929553),
			icon = System.Windows.Forms.MessageBoxIcon.Exclamation,
			helpTopic = StringDecoder2.ResolveString(1901927625),
			retries = 5
		};
		dictionary[(ErrorCode)19] = new MessageCatalog.MessageDescriptor
		{
			titleKey = StringDecoder2.ResolveString(1901935415),
			messageKey = StringDecoder2.ResolveString(1901929817),
			icon = System.Windows.Forms.MessageBoxIcon.Exclamation,
			helpTopic = StringDecoder2.ResolveString(1901927625),
			retries = 5
		};
		dictionary[(ErrorCode)20] = new MessageCatalog.MessageDescriptor
		{
			titleKey = StringDecoder2.ResolveString(1901934726),
			Message = null,
			icon = System.Windows.Forms.MessageBoxIcon.Hand,
			helpTopic = StringDecoder2.ResolveString(1901927635),
			retries = 5
		};
		// Each device code gets a fresh descriptor from CreateDeviceError. The descriptors differ
		// only in the resolved detail string passed in, which Message later formats into the
		// shared device message text.
		dictionary[ErrorCode.Device_Error401] = CreateDeviceError(StringDecoder2.ResolveString(1901927648));
		dictionary[ErrorCode.Device_Error404] = CreateDeviceError(StringDecoder2.ResolveString(1901927678));
		dictionary[ErrorCode.Device_Error405] = CreateDeviceError(StringDecoder2.ResolveString(1901927668));
		dictionary[ErrorCode.Device_Error407] = CreateDeviceError(StringDecoder2.ResolveString(1901927426));
		dictionary[ErrorCode.Device_Error408] = CreateDeviceError(StringDecoder2.ResolveString(1901927448));
		dictionary[ErrorCode.Device_Error409] = CreateDeviceError(StringDecoder2.ResolveString(1901927446));
		dictionary[ErrorCode.Device_Error410] = CreateDeviceError(StringDecoder2.ResolveString(1901927468));
		dictionary[ErrorCode.Device_Error411] = CreateDeviceError(StringDecoder2.ResolveString(1901927482));
		dictionary[ErrorCode.Device_Error412] = CreateDeviceError(StringDecoder2.ResolveString(1901927472));
		// The misc codes follow the same pattern through CreateMiscError, which uses its own
		// message key.
		dictionary[ErrorCode.Misc_Error_6_301] = CreateMiscError(StringDecoder2.ResolveString(1901927502));
		dictionary[ErrorCode.Misc_Error_602] = CreateMiscError(StringDecoder2.ResolveString(1901927514));
		dictionary[ErrorCode.Misc_Error_603] = CreateMiscError(StringDecoder2.ResolveString(1901927504));
		dictionary[ErrorCode.Misc_Error_604] = CreateMiscError(StringDecoder2.ResolveString(1901927534));
		dictionary[(ErrorCode)34] = new MessageCatalog.MessageDescriptor
		{
			titleKey = StringDecoder2.ResolveString(1901934726),
			Message = null,
			icon = System.Windows.Forms.MessageBoxIcon.Hand,
			helpTopic = StringDecoder2.ResolveString(1901973705),
			retries = 5
		};
		// This entry assigns a resolved string to Message and leaves messageKey unset, so Message
		// returns that string directly and never goes through TextResources2.
		dictionary[(ErrorCode)35] = new MessageCatalog.MessageDescriptor
		{
			titleKey = StringDecoder2.ResolveString(1901934726),
			Message = StringDecoder2.ResolveString(1901927524),
			icon = System.Windows.Forms.MessageBoxIcon.Exclamation,
			helpTopic = StringDecoder2.ResolveString(1901973705),
			retries = 5
		};
		dictionary[(ErrorCode)36] = new MessageCatalog.MessageDescriptor
		{
			titleKey = StringDecoder2.ResolveString(1901934726),
			messageKey = StringDecoder2.ResolveString(1901931479),
			icon = System.Windows.Forms.MessageBoxIcon.Hand,
			helpTopic = StringDecoder2.ResolveString(1901973705),
			retries = 5
		};
		dictionary[(ErrorCode)37] = new MessageCatalog.MessageDescriptor
		{
			titleKey = StringDecoder2.ResolveString(1901935415),
			messageKey = StringDecoder2.ResolveString(1901931330),
			icon = System.Windows.Forms.MessageBoxIcon.Exclamation,
			helpTopic = StringDecoder2.ResolveString(1901973705),
			retries = 5
		};
		dictionary[(ErrorCode)38] = new MessageCatalog.MessageDescriptor
		{
			titleKey = StringDecoder2.ResolveString(1901934726),
			messageKey = StringDecoder2.ResolveString(1901931373),
			icon = System.Windows.Forms.MessageBoxIcon.Hand,
			helpTopic = StringDecoder2.ResolveString(1901973705),
			retries = 5
		};
		dictionary[(ErrorCode)39] = new MessageCatalog.MessageDescriptor
		{
			titleKey = StringDecoder2.ResolveString(1901934726),
			Message = null,
			icon = System.Windows.Forms.MessageBoxIcon.Hand,
			helpTopic = StringDecoder2.ResolveString(1901973705),
			retries = 5
		};
		dictionary[(ErrorCode)40] = new MessageCatalog.MessageDescriptor
		{
			titleKey = StringDecoder2.ResolveString(1901934726),
			Message = null,
			icon = System.Windows.Forms.MessageBoxIcon.Hand,
			helpTopic = StringDecoder2.ResolveString(1901973705),
			retries = 5
		};
		dictionary[(ErrorCode)41] = new MessageCatalog.MessageDescriptor
		{
			titleKey = StringDecoder2.ResolveString(1901934726),
			Message = null,
			icon = System.Windows.Forms.MessageBoxIcon.Hand,
			helpTopic = StringDecoder2.ResolveString(1901973705),
			retries = 5
		};
		dictionary[(ErrorCode)42] = new MessageCatalog.MessageDescriptor
		{
			titleKey = StringDecoder2.ResolveString(1901934726),
			Message = null,
			icon = System.Windows.Forms.MessageBoxIcon.Hand,
			helpTopic = StringDecoder2.ResolveString(1901973705),
			retries = 5
		};
		// Uses the Asterisk icon, as does code 44; every other table entry uses Hand or
		// Exclamation.
		dictionary[(ErrorCode)43] = new MessageCatalog.MessageDescriptor
		{
			titleKey = StringDecoder2.ResolveString(1901934622),
			messageKey = StringDecoder2.ResolveString(1901928900),
			icon = System.Windows.Forms.MessageBoxIcon.Asterisk,
			helpTopic = StringDecoder2.ResolveString(1901927931),
			retries = 5
		};
		dictionary[(ErrorCode)44] = new MessageCatalog.MessageDescriptor
		{
			titleKey = StringDecoder2.ResolveString(1901934808),
			Message = null,
			icon = System.Windows.Forms.MessageBoxIcon.Asterisk,
			helpTopic = StringDecoder2.ResolveString(1901982642),
			retries = 5
		};
		// The field is assigned only after every entry has been added, so it never refers to a
		// partly filled table.
		descriptors = dictionary;
	}

	/// <summary>
	/// Builds a new descriptor on each call, with a one-element arguments array holding detail.
	/// Because arguments is non-empty, Message formats these entries through GetFormattedText
	/// whenever messageKey is set.
	/// </summary>
	private static MessageCatalog.MessageDescriptor CreateDeviceError(string detail)
	{
		return new MessageCatalog.MessageDescriptor
		{
			titleKey = StringDecoder2.ResolveString(1901934726),
			messageKey = StringDecoder2.ResolveString(1901931251),
			arguments = new object[]
			{
				detail
			},
			icon = System.Windows.Forms.MessageBoxIcon.Hand,
			helpTopic = StringDecoder2.ResolveString(1901927635),
			retries = 5
		};
	}

	/// <summary>
	/// Same shape as CreateDeviceError, with its own message key; the title key, icon, help topic
	/// and retry count match the device entries.
	/// </summary>
	private static MessageCatalog.MessageDescriptor CreateMiscError(string detail)
	{
		return new MessageCatalog.MessageDescriptor
		{
			titleKey = StringDecoder2.ResolveString(1901934726),
			messageKey = StringDecoder2.ResolveString(1901931105),
			arguments = new object[]
			{
				detail
			},
			icon = System.Windows.Forms.MessageBoxIcon.Hand,
			helpTopic = StringDecoder2.ResolveString(1901927635),
			retries = 5
		};
	}

	/// <summary>
	/// Returns the shared table descriptor when the code is mapped. Otherwise it builds a new
	/// fallback on every call, so changes a caller makes to a fallback are not seen by the next
	/// lookup, while changes to a mapped descriptor are.
	/// </summary>
	public static MessageCatalog.MessageDescriptor GetMessage(ErrorCode e)
	{
		MessageCatalog.MessageDescriptor result;
		if (descriptors.TryGetValue(e, out result))
		{
			return result;
		}
		MessageCatalog.MessageDescriptor fallback = new MessageCatalog.MessageDescriptor();
		fallback.titleKey = StringDecoder2.ResolveString(1901934726);
		fallback.messageKey = StringDecoder2.ResolveString(1901931383);
		// The unmapped ErrorCode value itself is the only format argument, so Message yields the
		// generic key's text formatted with that code.
		fallback.arguments = new object[]
		{
			e
		};
		fallback.icon = System.Windows.Forms.MessageBoxIcon.Hand;
		// No help topic is set here, unlike every table entry.
		fallback.helpTopic = null;
		fallback.retries = 5;
		return fallback;
	}
}
