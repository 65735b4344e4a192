<?xml version="1.0" encoding="utf-8"?>
<!-- The server's HTML transform of build completions: the title, then the event's fields. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" />
  <xsl:template match="/*">
    <html>
      <body>
        <h1><xsl:value-of select="Title" /></h1>
        <table>
          <xsl:for-each select="*[name() != 'Title']">
            <tr><td><xsl:value-of select="name()" /></td><td><xsl:value-of select="." /></td></tr>
          </xsl:for-each>
        </table>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
