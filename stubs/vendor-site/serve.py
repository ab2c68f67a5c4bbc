# Stands in for the vendor's website: serves site/ (collection list, activation page), the newest-version
# answer and the collections/ folders, each zipped at start into NAME.styleguard (dictionary.xml at its root).
# Usage: python3 serve.py PORT   (binds 127.0.0.1; the program finds it through STYLEGUARD_WEBSITE=http://127.0.0.1:PORT)
import functools, http.server, os, shutil, signal, sys, tempfile, zipfile

VERSION = "2.5"  # newest program version; Info.plist says 2.0
HERE = os.path.dirname(os.path.abspath(__file__))

signal.signal(signal.SIGTERM, lambda *a: sys.exit(0))
with tempfile.TemporaryDirectory() as root:
	shutil.copytree(os.path.join(HERE, "site"), root, dirs_exist_ok=True)
	with open(os.path.join(root, "download", "version.txt"), "w") as f:
		f.write(VERSION)
	for name in sorted(os.listdir(os.path.join(HERE, "collections"))):
		source = os.path.join(HERE, "collections", name)
		with zipfile.ZipFile(os.path.join(root, "download", "StyleCollections", name + ".styleguard"), "w", zipfile.ZIP_DEFLATED) as z:
			for file in sorted(os.listdir(source)):
				z.write(os.path.join(source, file), file)
	# The handler drops the query, so activate.aspx?id=..&machine=.. is the one refusal page.
	handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=root)
	http.server.SimpleHTTPRequestHandler.extensions_map[".aspx"] = "text/html"
	server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), handler)
	print("[INFO] vendor site stand-in at http://127.0.0.1:%d" % server.server_address[1], flush=True)
	server.serve_forever()
