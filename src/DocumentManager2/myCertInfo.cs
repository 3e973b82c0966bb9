/*
 * Plain holder for a certificate's subject, issuer and validity dates, filled in by
 * SignFile.getCertInfo.
 */
using System;

namespace DocumentManager2
{
  public class myCertInfo
  {
    public String Subject;
    public String Issuer;
    /// <summary>
    /// Local time, converted by getCertInfo from the certificate's FILETIME.
    /// </summary>
    public DateTime NotAfter;
    public DateTime NotBefore;

    public myCertInfo()
    {
    }
  }
}
