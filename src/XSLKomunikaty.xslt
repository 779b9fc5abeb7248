<?xml version="1.0" encoding="utf-8"?>
<!-- Turns the messages file (Komunikaty/Komunikat) into the list page shown in FormBrowser. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8" />
  <xsl:template match="/Komunikaty">
    <html>
      <head>
        <meta http-equiv="Content-Type" content="text/html; charset=utf-8" />
        <link rel="stylesheet" type="text/css" href="Komunikaty.css" />
        <title>Komunikaty</title>
      </head>
      <body>
        <h1>Komunikaty</h1>
        <xsl:for-each select="Komunikat">
          <div class="komunikat">
            <h2><xsl:value-of select="Tytul" /></h2>
            <p class="lead"><xsl:value-of select="Wprowadzenie" /></p>
            <table>
              <tr><th>Ważne do:</th><td><xsl:value-of select="WazneDo" /></td></tr>
              <tr><th>Rodzaj:</th><td><xsl:value-of select="Rodzaj" /></td></tr>
              <tr><th>Opublikowane:</th><td><xsl:value-of select="Opublikowane" /></td></tr>
            </table>
            <a href="{Url}" target="_blank"><xsl:value-of select="Url" /></a>
          </div>
        </xsl:for-each>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
