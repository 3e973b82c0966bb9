using System;
using System.Runtime.InteropServices;
using System.Text;

using FILETIME = System.Int64;

namespace DocumentManager2
{
  /// <summary>
  /// Thin P/Invoke wrapper over SignFile.dll. Native handles returned here must be released through
  /// the matching free or close call.
  /// </summary>
  public class SignFile
  {
    /// <summary>
    /// The DLL is located by the Windows loader only on the first call into it, so a missing file
    /// shows up then, not at startup.
    /// </summary>
    const string dllName = "SignFile.dll";
    /// <summary>
    /// With Unicode, string parameters are passed as UTF-16 unless a parameter overrides it with
    /// LPStr, as container_pin and the callback name do.
    /// </summary>
    const CharSet charSet = CharSet.Unicode;

    /// <summary>
    /// Cdecl must match how the native exports are built, or the stack is unbalanced after each
    /// call.
    /// </summary>
    [DllImport(dllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl, CharSet = charSet)]
    public static extern int sign_file(String infile, String outfile,
      IntPtr pUserCert, FILETIME fileTime, bool capicom_style);

    //
    // Временный помощник для отладки
    //
    public static int sign_file(String infile, String outfile,
      IntPtr cert, bool capicom_style = true)
    {
      // Uses the current moment as a UTC file time, counted in 100-nanosecond ticks, so one second
      // adds 10,000,000.
      return sign_file(infile, outfile, cert, DateTime.Now.ToFileTimeUtc(),
        capicom_style);
    }

    //
    // Выбор сертификата.  Возвращает контекст найденного, если получилось, иначе NULL
    //
    [DllImport(dllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl, CharSet = charSet)]
    public static extern IntPtr get_cert();

    //
    // Освобождение контекста сертифката по найденного по умолчанию
    //
    [DllImport(dllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl, CharSet = charSet)]
    public static extern void free_cert(IntPtr pUserCert);

    //
    // Сохранение выбранного сертификата по умолчанию в файл
    //
    [DllImport(dllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl, CharSet = charSet)]
    public static extern void save_cert(IntPtr cert, String file);

    [DllImport(dllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl, CharSet = charSet)]
    public static extern int cert_name_to_string(IntPtr pName, StringBuilder buffer, UInt32 buflen);

    /// <summary>
    /// The StringBuilder overload receives UTF-16 text because of the Unicode charset.
    /// </summary>
    [DllImport(dllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl, CharSet = charSet)]
    public static extern int get_cert_subject(IntPtr pUserCert, StringBuilder buffer, UInt32 buflen);
    /// <summary>
    /// getCertInfo decodes what this byte overload writes as UTF-8.
    /// </summary>
    [DllImport(dllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl, CharSet = charSet)]
    public static extern int get_cert_subject(IntPtr pUserCert, byte[] buffer, UInt32 buflen);

    [DllImport(dllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl, CharSet = charSet)]
    public static extern int get_cert_issuer(IntPtr pUserCert, byte[] buffer, UInt32 buflen);
    [DllImport(dllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl, CharSet = charSet)]
    public static extern int get_cert_issuer(IntPtr pUserCert, StringBuilder buffer, UInt32 buflen);

    //
    // Открыть задачу формирования подписи
    //  [in]    cert            - Сертификат
    //  [in]    fileTime        - Время, которым подписывать
    //  [in]    capicom_style   - Формировать подпись по образу плагина CAPICom ?
    //
    [DllImport(dllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl, CharSet = charSet)]
    public static extern IntPtr sign_open(IntPtr pUserCert, FILETIME fileTime, bool capicom_style);

    //
    // Передать данные для формирования подписи
    //  [in]    context - Контекст, полученный из sign_open
    //  [in]    data    - Данные
    //  [in]    datalen - Длина данных
    //  [in]    fFinal  - Признак того, что это последний блок. Можно даже передать длину =0.
    //
    [DllImport(dllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl, CharSet = charSet)]
    public static extern bool sign_data(IntPtr context, IntPtr data, int datalen, bool fFinal);
    /// <summary>
    /// datalen is passed separately from the array, so a reused buffer can carry a shorter final
    /// block.
    /// </summary>
    [DllImport(dllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl, CharSet = charSet)]
    public static extern bool sign_data(IntPtr context, Byte[] data, int datalen, bool fFinal);

    //
    // Получить результат формирования подписи ( можно получить только однажды, при повторной попытке
    // вернёт ошибку )
    //  [in]    context - Контекст, полученный из sign_open
    //  [out]   buffer  - Выходной буфер
    //  [in]    buflen  - Длина буфера
    //
    [DllImport(dllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl, CharSet = charSet)]
    public static extern bool sign_get_result(IntPtr context, IntPtr buffer, UInt32 buflen);
    /// <summary>
    /// Size the array from sign_get_result_length first; buflen tells the native side how much of
    /// it may be written.
    /// </summary>
    [DllImport(dllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl, CharSet = charSet)]
    public static extern bool sign_get_result(IntPtr context, Byte[] buffer, UInt32 buflen);

    //
    // Получить длину результата формирования подписи
    //  [in]    context - Контекст, полученный из sign_open
    //
    [DllImport(dllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl, CharSet = charSet)]
    public static extern UInt32 sign_get_result_length(IntPtr context);

    //
    // Закрыть задачу
    //
    [DllImport(dllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl, CharSet = charSet)]
    public static extern bool sign_close(IntPtr context);

    //
    // Последняя ошибка
    //
    [DllImport(dllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl, CharSet = charSet)]
    public static extern UInt32 sign_get_last_error();

    //
    // Установка личного сертификата
    //  [in]    data    -   Данные для установки сертификата, полученные вызовом
    //                      export_container
    //
    [DllImport(dllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl, CharSet = charSet)]
    public static extern int install_my_certificate_from_data(IntPtr data);

    //
    // Удалить все контейнеры
    //
    [DllImport(dllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl, CharSet = charSet)]
    public static extern bool delete_all_my_certs();

    [DllImport(dllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl, CharSet = charSet)]
    public static extern void delete_container(String container_name);

    //
    // Экспорт контейнера в память
    //  [in]    container_name  - Имя контейнера
    //  [in]    password        - Пароль или NULL
    //  [in]    password_len    - Длинна пароля, если пароль=NULL то =0
    //  [out]   data            - IntPtr, выделенное через Marshal.AllocCoTaskMem. ВАЖНО: память не твоя, и её нужно освобождать функцией free_container_data.
    //  [return] Длинна data или 0 при ошибке
    //
    [DllImport(dllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl, CharSet = charSet)]
    public static extern int export_container(String container_name, Byte[] password, int password_len, out IntPtr data);
    //
    // Импорт контейнера с диска
    //  [in]    container_name          -  Имя контейнера
    //  [in]    container_pin           -  PIN-код нового контейнера. Обязан быть
    //                                     символом, + права на экспорт.
    //                                     если NULL или пустая строка, то не запросит их
    //  [in]    password                -  Пароль для декодирования контейнера
    //  [in]    password_len            -  Длинна пароля или 0
    //  [in]    data                    -  Данные, загруженные через load_container_data или чему то равные. НЕ NULL!
    //  [ret]   STATUS
    //
    [DllImport(dllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl, CharSet = charSet)]
    public static extern int import_container(String container_name, [MarshalAs(UnmanagedType.LPStr)] String container_pin,
      Byte[] password, int password_len, IntPtr data);
    //
    // Сохранение данных в файл
    //  [in]    filename    - Имя файла
    //  [in]    data        - См export_container
    //  [ret]   true при успехе
    //
    [DllImport(dllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl, CharSet = charSet)]
    public static extern bool save_container_data(String filename, IntPtr data);

    //
    // Загрузка данных из файла
    //  [in]    filename       - Имя файла
    //  [out]   pdata          - IntPtr, выделенное через Marshal.AllocCoTaskMem. ВАЖНО: память не твоя, и её нужно освобождать функцией free_container_data.
    //  [return] true при успехе
    //
    [DllImport(dllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl, CharSet = charSet)]
    public static extern bool load_container_data(String filename, out IntPtr pdata);

    //
    // Освобождение памяти, выделенной export_container
    //  [in] data - значение, полученное от export_container или load_containerdata
    //
    [DllImport(dllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl, CharSet = charSet)]
    public static extern void free_container_data(IntPtr data);

    /// <summary>
    /// Keep this delegate referenced until list_containers returns, or it can be collected while
    /// native code still calls it. The name arrives as ANSI.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool sign_listcontainers_callback([MarshalAs(UnmanagedType.LPStr)] String container_name);
    //
    // Можно передать в callback char* (ANSI) имя контейнера
    //
    [DllImport(dllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl, CharSet = charSet)]
    public static extern bool list_containers(sign_listcontainers_callback callback);

    /// <summary>
    /// Fills the caller's myCertInfo in place. cert must stay a live context, for example from
    /// get_cert, until this returns.
    /// </summary>
    public static void getCertInfo(IntPtr cert, myCertInfo certinfo)
    {
      // Copies the native context, then the info block it points to. Later native changes are not
      // reflected in these copies.
      CERT_CONTEXT ctx = (CERT_CONTEXT)Marshal.PtrToStructure(cert, typeof(CERT_CONTEXT));
      CERT_INFO certInfo = (CERT_INFO)Marshal.PtrToStructure(ctx.pCertInfo, typeof(CERT_INFO));

      System.Text.Encoding enc = System.Text.Encoding.UTF8;
      // One 4096-byte buffer serves both names. The subject is already decoded into a string
      // before the issuer overwrites it.
      Byte[] ss = new byte[4096];

      // The returned count is taken to include one trailing byte, which num - 1 leaves out of the
      // string.
      Int32 num = get_cert_subject(cert, ss, 4096);
      certinfo.Subject = enc.GetString(ss, 0, num - 1);
      num = get_cert_issuer(cert, ss, 4096);
      certinfo.Issuer = enc.GetString(ss, 0, num - 1);
      // FromFileTime gives local time, while sign_file stamps with a UTC file time.
      certinfo.NotAfter = DateTime.FromFileTime(certInfo.NotAfter);
      certinfo.NotBefore = DateTime.FromFileTime(certInfo.NotBefore);
    }
  }
}
