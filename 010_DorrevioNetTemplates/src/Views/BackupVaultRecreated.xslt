<?xml version="1.0" encoding="utf-8"?>
<!-- Backup vault recreated e-mail view, written for this project. The root element is the mode: SUBJECT/Subject/Plain (the callers' subject mode) gives the
     subject line, PLAINTEXT the plain-text body, any other mode (HTML, EmailBody, MULTI, DATA) the HTML body. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" omit-xml-declaration="yes" indent="no"/>
  <xsl:template match="/*">
    <xsl:choose>
      <xsl:when test="name()='SUBJECT' or name()='Subject' or name()='Plain'">Backup vault recreated for <xsl:value-of select="ComputerName"/></xsl:when>
      <xsl:when test="name()='PLAINTEXT'">The backup vault for computer <xsl:value-of select="ComputerName"/> (account <xsl:value-of select="AccountId"/>) was recreated.<xsl:text>&#10;</xsl:text></xsl:when>
      <xsl:otherwise><html><body><p>The backup vault for computer <b><xsl:value-of select="ComputerName"/></b> (account <xsl:value-of select="AccountId"/>) was recreated.</p></body></html></xsl:otherwise>
    </xsl:choose>
  </xsl:template>
</xsl:stylesheet>
