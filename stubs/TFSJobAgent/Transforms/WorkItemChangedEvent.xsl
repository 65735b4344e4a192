<?xml version="1.0" encoding="utf-8"?>
<!-- The server's HTML transform of work item changes: the title, then the core and custom fields. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" />
  <xsl:template match="/WorkItemChangedEvent">
    <html>
      <body>
        <h1><xsl:value-of select="Title" /></h1>
        <table>
          <xsl:for-each select="CoreFields/*/Field">
            <tr><td><xsl:value-of select="Name" /></td><td><xsl:value-of select="NewValue" /></td></tr>
          </xsl:for-each>
          <xsl:for-each select="CustomFields/*/Field">
            <tr><td><xsl:value-of select="Name" /></td><td><xsl:value-of select="Value" /></td></tr>
          </xsl:for-each>
        </table>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
