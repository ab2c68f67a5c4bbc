<!-- Stands in for the vendor's website activation page: it always refuses (ResultActivationToken has no value). -->
<html>
<head><title>StyleGuard Activation Results</title></head>
<body>
<p id="ResultMessage">Activation refused: this collection cannot be activated for this machine.</p>
<input type="hidden" id="ResultActivationToken" value="" />
</body>
</html>
