using System;
using System.Collections.Generic;
using HSUtils;
using SmartCardInfo;

namespace SmartCardInfo
{
	/// <summary>
	/// Key sizes an applet supports.
	/// </summary>
	[Flags]
	public enum KeySizes
	{
		None = 0,
		RSA1024 = 1 << 0,
		RSA2048 = 1 << 1,
		RSA3072 = 1 << 2,
		RSA4096 = 1 << 3,
		ECC256 = 1 << 4,
		ECC384 = 1 << 5,
	};

	/// <summary>
	/// A provider DLL that the card is associated with.
	/// </summary>
	public class DllAssociation
	{
		public string AssociationID { get; set; }
		public string ProviderType { get; set; }
	}

	/// <summary>
	/// One interface of a card, known by the ATR it answers with.
	/// </summary>
	public class CardInterface
	{
		public byte[] ATRArray { get; set; }
		public string ATRString => ATRArray.ByteArrayToHexString(" ");
		public string InterfaceDetails { get; set; }
	}

	public class CardInterfaceList
	{
		public List<CardInterface> Interfaces { get; set; } = new List<CardInterface>();
	}

	public class AppletDefinition
	{
		public List<IAppletInfo> Applets { get; set; } = new List<IAppletInfo>();
	}

	public class CardFeatureSet
	{
		public List<AppletDefinition> AvailableAppletDefinitions { get; set; } = new List<AppletDefinition>();
		public AppletDefinition ActiveAppletDefinition { get; set; } = new AppletDefinition();
	}

	public interface IAppletInfo
	{
		string ID { get; }
		string Name { get; }
		int MaxKeyContainers { get; }
		KeySizes SupportedKeySizes { get; }
	}

	/// <summary>
	/// Registered information on one type of card; WinSCard.IdentifyCardType finds it by ATR.
	/// </summary>
	public interface ISCardInfo
	{
		string Category { get; }
		string UniqueId { get; }
		CardInterfaceList CardInterfaces { get; }
		string Manufacturer { get; }
		string CardSeriesString { get; }
		string CardSeriesDescription { get; }
		CardFeatureSet CardFeatures { get; }
		bool HasSerialRange { get; }
		string SerialStart { get; }
		string SerialEnd { get; }
		bool HasCustomInformation { get; }
		object CustomInformation { get; }
		string PreferredProviderType { get; }
		List<DllAssociation> Associations { get; }
	}
}

namespace SCardInfo
{
	/// <summary>
	/// Card information that a caller fills and hands to WinSCard.ATREntries.
	/// </summary>
	public class SCardInfoEntry : ISCardInfo
	{
		public string Category { get; set; }
		public string UniqueId { get; set; }
		public CardInterfaceList CardInterfaces { get; set; } = new CardInterfaceList();
		public string Manufacturer { get; set; }
		public string CardSeriesString { get; set; }
		public string CardSeriesDescription { get; set; }
		public CardFeatureSet CardFeatures { get; set; } = new CardFeatureSet();
		public bool HasSerialRange { get; set; }
		public string SerialStart { get; set; }
		public string SerialEnd { get; set; }
		public bool HasCustomInformation { get; set; }
		public object CustomInformation { get; set; }
		public string PreferredProviderType { get; set; }
		public List<DllAssociation> Associations { get; set; }
	}

	public class SCardAppletInfo : IAppletInfo
	{
		public string ID { get; set; }
		public string Name { get; set; }
		public int MaxKeyContainers { get; set; }
		public KeySizes SupportedKeySizes { get; set; }
	}
}
