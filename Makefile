MCS = mcs -r:System.Drawing -r:System.Xml

all: out/libpdlib.so out/pdlpc.dll out/Example.exe out/Tests.exe

out/libpdlib.so: stubs/pdlib.c
	mkdir -p out
	gcc -shared -fPIC -o $@ $<

out/pdlpc.dll: src/pdlpc.cs
	mkdir -p out
	$(MCS) -target:library -out:$@ $<

out/Example.exe: example/Example.cs out/pdlpc.dll
out/Tests.exe: tests/Tests.cs out/pdlpc.dll
out/Example.exe out/Tests.exe:
	$(MCS) -r:out/pdlpc.dll -out:$@ $<

test: all
	mono out/Tests.exe

run: all
	mono out/Example.exe $(ARGS)

deps:
	apt-get update
	apt-get install -y mono-mcs libmono-system-drawing4.0-cil libmono-system-xml4.0-cil libgdiplus gcc make

.PHONY: all test run deps
