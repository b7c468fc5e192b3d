# Builds both parts of the library, each as its own assembly beside its own
# CryptoAPI stand-in, the example against each, and the tests.
MCS = mcs -sdk:4.8
REFS = -r:System.Windows.Forms.dll -r:System.Xml.dll
NUNIT = $(filter %nunit.framework.dll,$(shell pkg-config --libs nunit))
CRYPTO = $(shell pkg-config --libs libcrypto)

SRC001 = $(wildcard 001_BrariRenSecurity/src/*.cs)
SRC002 = $(wildcard 002_BrariRenSecurity/src/*.cs 002_BrariRenSecurity/src/CryptoText/*.cs)

all: build/001/BrariRen.Security.dll build/001/libadvapi32.so build/001/Example.exe \
	build/002/BrariRen.Security.dll build/002/libcoredll.so build/002/Example.exe

build/001/BrariRen.Security.dll: $(SRC001)
build/002/BrariRen.Security.dll: $(SRC002)
build/001/BrariRen.Security.dll build/002/BrariRen.Security.dll:
	mkdir -p $(@D)
	$(MCS) -target:library -d:TRACE $(REFS) -out:$@ $^

build/001/libadvapi32.so build/002/libcoredll.so: stubs/cryptoapi.c
	mkdir -p $(@D)
	gcc -shared -fPIC -o $@ $< $(CRYPTO)

build/%/Example.exe: example/Example.cs build/%/BrariRen.Security.dll
	$(MCS) -r:build/$*/BrariRen.Security.dll -out:$@ $<

build/%/EncoderTests.dll: tests/EncoderTests.cs build/%/BrariRen.Security.dll
	$(MCS) -target:library -d:PART$* -r:System.Windows.Forms.dll -r:build/$*/BrariRen.Security.dll $(NUNIT) -out:$@ $<

test: all build/001/EncoderTests.dll build/002/EncoderTests.dll
	cd build/001 && xvfb-run -a nunit-console -nologo EncoderTests.dll
	cd build/002 && xvfb-run -a nunit-console -nologo EncoderTests.dll

clean:
	rm -rf build

.PHONY: all test clean
