<?xml version="1.0" encoding="utf-8"?>
<!-- Cloud activity report e-mail view (CloudReportingSummaryViewModel), written for this project. The root element
     is the mode: SUBJECT/Subject/Plain (the callers' subject mode) gives the subject line, any other mode (MULTI, HTML, ...) the HTML body. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" omit-xml-declaration="yes" indent="no"/>
  <xsl:template match="/*">
    <xsl:choose>
      <xsl:when test="name()='SUBJECT' or name()='Subject'">Backup report <xsl:value-of select="StartPeriod"/> - <xsl:value-of select="EndPeriod"/></xsl:when>
      <xsl:otherwise><html><body>
        <h2>Backup report</h2>
        <p>Account <xsl:value-of select="AccountId"/>, period <xsl:value-of select="StartPeriod"/> - <xsl:value-of select="EndPeriod"/></p>
        <h3>Computers with activity</h3>
        <xsl:apply-templates select="MachinesWithActivity"/>
        <h3>Computers without activity</h3>
        <ul><xsl:for-each select="MachinesWithoutActivity"><li><xsl:value-of select="MachineName"/>
          <xsl:if test="IfBackUpConfigPresent='false'"> (no backup configured)</xsl:if></li></xsl:for-each></ul>
      </body></html></xsl:otherwise>
    </xsl:choose>
  </xsl:template>
  <xsl:template match="MachinesWithActivity">
    <h4><xsl:value-of select="MachineName"/></h4>
    <xsl:if test="lstOfBackupActivities"><table border="1">
      <tr><th>Backup</th><th>State</th><th>Started</th><th>Duration</th><th>Files searched</th><th>Bytes searched</th><th>Files backed up</th><th>Bytes backed up</th><th>Errors</th><th>Reason</th></tr>
      <xsl:for-each select="lstOfBackupActivities"><tr><td><xsl:value-of select="BackupConfigurationName"/></td><td><xsl:value-of select="State"/></td><td><xsl:value-of select="StartTime"/></td><td><xsl:value-of select="Duration"/></td><td><xsl:value-of select="FilesSearched"/></td><td><xsl:value-of select="BytesSearched"/></td><td><xsl:value-of select="FilesBackedUp"/></td><td><xsl:value-of select="BytesBackedUp"/></td><td><xsl:value-of select="NumErrors"/></td><td><xsl:value-of select="Reason"/></td></tr></xsl:for-each>
    </table></xsl:if>
    <xsl:if test="lstOfRestoreActivities"><table border="1">
      <tr><th>Restore of</th><th>State</th><th>Started</th><th>Duration</th><th>Destination</th><th>Source datacenter</th></tr>
      <xsl:for-each select="lstOfRestoreActivities"><tr><td><xsl:value-of select="BackupConfigurationName"/></td><td><xsl:value-of select="State"/></td><td><xsl:value-of select="StartTime"/></td><td><xsl:value-of select="Duration"/></td><td><xsl:value-of select="DestinationMachineName"/></td><td><xsl:value-of select="SourceDatacenter"/></td></tr></xsl:for-each>
    </table></xsl:if>
    <xsl:if test="lstOfCleanupActivities"><table border="1">
      <tr><th>Cleanup</th><th>State</th><th>Started</th><th>Duration</th><th>Bytes before</th><th>Bytes after</th><th>Saved</th><th>Reason</th></tr>
      <xsl:for-each select="lstOfCleanupActivities"><tr><td><xsl:value-of select="ComputerName"/></td><td><xsl:value-of select="State"/></td><td><xsl:value-of select="StartTime"/></td><td><xsl:value-of select="Duration"/></td><td><xsl:value-of select="BytesBefore"/></td><td><xsl:value-of select="BytesAfter"/></td><td><xsl:value-of select="TotalByteSavings"/></td><td><xsl:value-of select="Reason"/></td></tr></xsl:for-each>
    </table></xsl:if>
  </xsl:template>
</xsl:stylesheet>
