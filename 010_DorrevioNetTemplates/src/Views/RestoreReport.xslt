<?xml version="1.0" encoding="utf-8"?>
<!-- Restore report e-mail view, written for this project. The root element is the mode: SUBJECT/Subject/Plain (the callers' subject mode) gives the
     subject line, PLAINTEXT the plain-text body, any other mode (HTML, EmailBody, MULTI, DATA) the HTML body. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" omit-xml-declaration="yes" indent="no"/>
  <xsl:template match="/*">
    <xsl:choose>
      <xsl:when test="name()='SUBJECT' or name()='Subject' or name()='Plain'">Restore of <xsl:value-of select="RestoreReportDetails/BackupConfigurationName"/>: <xsl:value-of select="RestoreReportDetails/CurrentState"/></xsl:when>
      <xsl:when test="name()='PLAINTEXT'">Backup: <xsl:value-of select="RestoreReportDetails/BackupConfigurationName"/><xsl:text>&#10;</xsl:text>Restore point: <xsl:value-of select="RestoreReportDetails/RestorePoint"/><xsl:text>&#10;</xsl:text>Destination path: <xsl:value-of select="RestoreReportDetails/DestinationPath"/><xsl:text>&#10;</xsl:text>Started: <xsl:value-of select="RestoreReportDetails/StartedTime"/><xsl:text>&#10;</xsl:text>Ended: <xsl:value-of select="RestoreReportDetails/EndedTime"/><xsl:text>&#10;</xsl:text>State: <xsl:value-of select="RestoreReportDetails/CurrentState"/><xsl:text>&#10;</xsl:text>Reason: <xsl:value-of select="RestoreReportDetails/ReasonCode"/><xsl:text>&#10;</xsl:text>Diagnostics: <xsl:value-of select="RestoreReportDetails/Diagnostics"/><xsl:text>&#10;</xsl:text></xsl:when>
      <xsl:otherwise><html><body><h2>Restore report</h2><table><tr><td>Backup</td><td><xsl:value-of select="RestoreReportDetails/BackupConfigurationName"/></td></tr><tr><td>Restore point</td><td><xsl:value-of select="RestoreReportDetails/RestorePoint"/></td></tr><tr><td>Destination path</td><td><xsl:value-of select="RestoreReportDetails/DestinationPath"/></td></tr><tr><td>Started</td><td><xsl:value-of select="RestoreReportDetails/StartedTime"/></td></tr><tr><td>Ended</td><td><xsl:value-of select="RestoreReportDetails/EndedTime"/></td></tr><tr><td>State</td><td><xsl:value-of select="RestoreReportDetails/CurrentState"/></td></tr><tr><td>Reason</td><td><xsl:value-of select="RestoreReportDetails/ReasonCode"/></td></tr><tr><td>Diagnostics</td><td><xsl:value-of select="RestoreReportDetails/Diagnostics"/></td></tr></table></body></html></xsl:otherwise>
    </xsl:choose>
  </xsl:template>
</xsl:stylesheet>
