<?xml version="1.0" encoding="utf-8"?>
<!-- Backup report e-mail view, written for this project. The root element is the mode: SUBJECT/Subject/Plain (the callers' subject mode) gives the
     subject line, PLAINTEXT the plain-text body, any other mode (HTML, EmailBody, MULTI, DATA) the HTML body. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" omit-xml-declaration="yes" indent="no"/>
  <xsl:template match="/*">
    <xsl:choose>
      <xsl:when test="name()='SUBJECT' or name()='Subject' or name()='Plain'">Backup <xsl:value-of select="BackupConfigurationName"/> on <xsl:value-of select="ComputerName"/>: <xsl:value-of select="State"/></xsl:when>
      <xsl:when test="name()='PLAINTEXT'">Computer: <xsl:value-of select="ComputerName"/><xsl:text>&#10;</xsl:text>Backup: <xsl:value-of select="BackupConfigurationName"/><xsl:text>&#10;</xsl:text>State: <xsl:value-of select="State"/><xsl:text>&#10;</xsl:text>Started: <xsl:value-of select="StartTime"/><xsl:text>&#10;</xsl:text>Ended: <xsl:value-of select="EndTime"/><xsl:text>&#10;</xsl:text>Duration: <xsl:value-of select="Duration"/><xsl:text>&#10;</xsl:text>Files searched: <xsl:value-of select="FilesSearched"/><xsl:text>&#10;</xsl:text>Bytes searched: <xsl:value-of select="BytesSearched"/><xsl:text>&#10;</xsl:text>Files backed up: <xsl:value-of select="FilesBackedUp"/><xsl:text>&#10;</xsl:text>Bytes backed up: <xsl:value-of select="BytesBackedUp"/><xsl:text>&#10;</xsl:text>Errors: <xsl:value-of select="NumErrors"/><xsl:text>&#10;</xsl:text></xsl:when>
      <xsl:otherwise><html><body><h2>Backup report</h2><table><tr><td>Computer</td><td><xsl:value-of select="ComputerName"/></td></tr><tr><td>Backup</td><td><xsl:value-of select="BackupConfigurationName"/></td></tr><tr><td>State</td><td><xsl:value-of select="State"/></td></tr><tr><td>Started</td><td><xsl:value-of select="StartTime"/></td></tr><tr><td>Ended</td><td><xsl:value-of select="EndTime"/></td></tr><tr><td>Duration</td><td><xsl:value-of select="Duration"/></td></tr><tr><td>Files searched</td><td><xsl:value-of select="FilesSearched"/></td></tr><tr><td>Bytes searched</td><td><xsl:value-of select="BytesSearched"/></td></tr><tr><td>Files backed up</td><td><xsl:value-of select="FilesBackedUp"/></td></tr><tr><td>Bytes backed up</td><td><xsl:value-of select="BytesBackedUp"/></td></tr><tr><td>Errors</td><td><xsl:value-of select="NumErrors"/></td></tr></table></body></html></xsl:otherwise>
    </xsl:choose>
  </xsl:template>
</xsl:stylesheet>
