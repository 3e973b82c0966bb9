using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace EDSExport
{
	/// <summary>
	/// Вспомогательный класс, инкапсулирующий доступ к XML-сериализации объектов
	/// </summary>
	public static class XmlSerializerHelper<T>
	{
		/// <summary>
		/// Возвращает сериализатор для данного класса объектов. Существует только один сериализатор
		/// для каждого класса объектов, так что не будет проблем с производительностью
		/// </summary>
		public static XmlSerializer GetSerializer(Type key)
		{
			// The cache is shared by every closed generic type and keyed by the runtime Type, so
			// the first call for a type builds its serializer and later calls reuse it.
			if (!XmlSerializerHelper.Serializers.ContainsKey(key))
				XmlSerializerHelper.Serializers[key] = new XmlSerializer(key);
			return XmlSerializerHelper.Serializers[key];
		}
		/// <summary>
		/// Преобразует строку в объект заданного типа с использованием кодировки по умолчанию
		/// </summary>
		public static T Parse(string xml)
		{
			return Parse(xml, XmlSerializerHelper.DefaultEncoding);
		}
		/// <summary>
		/// Преобразует строку в объект заданного типа с использованием заданной кодировки
		/// </summary>
		public static T Parse(string xml, Encoding encoding)
		{
			// The string becomes bytes in the given encoding, which the reader takes when the XML
			// declaration names none, so any encoding that it names should agree with it.
			using (MemoryStream mstream = new MemoryStream(encoding.GetBytes(xml)))
				return Load(mstream, encoding);
		}

		/// <summary>
		/// Записывает сериализуемый объект в поток, используя заданную кодировку
		/// </summary>
		public static void Save(Stream stream, T obj, Encoding encoding)
		{
			XmlSerializer serializer = GetSerializer(typeof(T));
			XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
			// Mapping the empty prefix to the empty namespace keeps the default xsi and xsd
			// declarations off the root element.
			ns.Add("", "");
			XmlWriterSettings settings = new XmlWriterSettings
			{
				Encoding = encoding
			};
			serializer.Serialize(XmlWriter.Create(stream, settings), obj, ns);
		}

		/// <summary>
		/// Записывает сериализуемый объект в файл, используя кодировку по умолчанию
		/// </summary>
		/// <param name="filename">Полный путь к файлу. Каталог <i>должен</i> существовать</param>
		public static void Save(string filename, T obj)
		{
			Save(filename, obj, XmlSerializerHelper.DefaultEncoding);
		}

		/// <summary>
		/// Записывает сериализуемый объект в поток, используя кодировку по умолчанию
		/// </summary>
		public static void Save(Stream stream, T obj)
		{
			Save(stream, obj, XmlSerializerHelper.DefaultEncoding);
		}
		/// <summary>
		/// Записывает сериализуемый объект в файл, используя заданную кодировку
		/// </summary>
		/// <param name="filename">Полный путь к файлу. Каталог <i>должен</i> существовать</param>
		public static void Save(string filename, T obj, Encoding encoding)
		{
			// FileMode.Create truncates an existing file, and the directory must already exist.
			using (FileStream file = new FileStream(filename, FileMode.Create, FileAccess.Write))
				Save(file, obj, encoding);
		}
		/// <summary>
		/// Загружает из потока объект заданного типа
		/// </summary>
		/// <param name="encoding">Кодировка потока, если XML-декларация её не называет; без неё — UTF-8</param>
		public static T Load(Stream stream, Encoding encoding = null)
		{
			XmlSerializer serializer = GetSerializer(typeof(T));
			XmlReaderSettings readerSettings = new XmlReaderSettings
			{
				DtdProcessing = DtdProcessing.Prohibit,
				XmlResolver = null
			};
			using (XmlReader reader = XmlReader.Create(stream, readerSettings, new XmlParserContext(null, null, null, XmlSpace.None, encoding)))
				return (T)serializer.Deserialize(reader);
		}

		/// <summary>
		/// Загружает из файла объект заданного типа
		/// </summary>
		public static T Load(string filename)
		{
			// The file is opened read-only, and a missing file throws before any parsing.
			using (FileStream file = new FileStream(filename, FileMode.Open, FileAccess.Read))
				return Load(file);
		}


	}

	/// <summary>
	/// Вспомогательный класс, инкапсулирующий создание сериализаторов.
	/// XmlSerializer требует специализации при создании, и это не так просто с дженериками
	/// </summary>
	public static class XmlSerializerHelper
	{
		/// <summary>
		/// Словарь всех использующихся сериализаторов 
		/// </summary>
		public readonly static Dictionary<Type, XmlSerializer> Serializers = new Dictionary<Type, XmlSerializer>();

		/// <summary>
		/// Кодировка символов, используемая по умолчанию
		/// </summary>
		public readonly static Encoding DefaultEncoding = Encoding.GetEncoding(1251);
	}
}
