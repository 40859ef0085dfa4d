<?xml version="1.0" encoding="utf-8"?>
<!-- Restore report e-mail view, written for this project. The root element is the mode: SUBJECT/Subject/Plain (the callers' subject mode) gives the
     subject line, PLAINTEXT the plain-text body, any other mode (HTML, EmailBody, MULTI, DATA) the HTML body.
     The view model holds the RestoreReport; its RestoreState is serialized as a number and named here. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" omit-xml-declaration="yes" indent="no"/>
  <xsl:template name="state">
    <xsl:variable name="s" select="RestoreReportDetails/CurrentState"/>
    <xsl:choose>
      <xsl:when test="$s=3">Completed</xsl:when><xsl:when test="$s=4">Stopped</xsl:when><xsl:when test="$s=5">Failed</xsl:when>
      <xsl:when test="$s=8">Completed with errors</xsl:when><xsl:otherwise><xsl:value-of select="$s"/></xsl:otherwise>
    </xsl:choose>
  </xsl:template>
  <xsl:template match="/*">
    <xsl:variable name="r" select="RestoreReportDetails"/>
    <xsl:choose>
      <xsl:when test="name()='SUBJECT' or name()='Subject' or name()='Plain'">Restore to <xsl:value-of select="$r/DestinationMachine/MachineName"/>: <xsl:call-template name="state"/></xsl:when>
      <xsl:when test="name()='PLAINTEXT'">Computer: <xsl:value-of select="$r/DestinationMachine/MachineName"/><xsl:text>&#10;</xsl:text>Restored from: <xsl:value-of select="$r/SourceMachine/MachineName"/><xsl:text>&#10;</xsl:text>Destination path: <xsl:value-of select="$r/DestinationPath"/><xsl:text>&#10;</xsl:text>Started: <xsl:value-of select="$r/StartedTime"/><xsl:text>&#10;</xsl:text>Ended: <xsl:value-of select="$r/EndedTime"/><xsl:text>&#10;</xsl:text>State: <xsl:call-template name="state"/><xsl:text>&#10;</xsl:text>Files restored: <xsl:value-of select="$r/NumFilesRestored"/><xsl:text>&#10;</xsl:text>Bytes restored: <xsl:value-of select="$r/NumBytesRestored"/><xsl:text>&#10;</xsl:text>Errors: <xsl:value-of select="$r/NumErrors"/><xsl:text>&#10;</xsl:text>Diagnostics: <xsl:value-of select="$r/Diagnostics"/><xsl:text>&#10;</xsl:text></xsl:when>
      <xsl:otherwise><html><body><h2>Restore report</h2><table><tr><td>Computer</td><td><xsl:value-of select="$r/DestinationMachine/MachineName"/></td></tr><tr><td>Restored from</td><td><xsl:value-of select="$r/SourceMachine/MachineName"/></td></tr><tr><td>Destination path</td><td><xsl:value-of select="$r/DestinationPath"/></td></tr><tr><td>Started</td><td><xsl:value-of select="$r/StartedTime"/></td></tr><tr><td>Ended</td><td><xsl:value-of select="$r/EndedTime"/></td></tr><tr><td>State</td><td><xsl:call-template name="state"/></td></tr><tr><td>Files restored</td><td><xsl:value-of select="$r/NumFilesRestored"/></td></tr><tr><td>Bytes restored</td><td><xsl:value-of select="$r/NumBytesRestored"/></td></tr><tr><td>Errors</td><td><xsl:value-of select="$r/NumErrors"/></td></tr><tr><td>Diagnostics</td><td><xsl:value-of select="$r/Diagnostics"/></td></tr></table></body></html></xsl:otherwise>
    </xsl:choose>
  </xsl:template>
</xsl:stylesheet>
