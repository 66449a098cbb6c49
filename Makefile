# Builds both programs into bin/; `make test` builds and runs the tests.
all:
	dotnet build 001_part/AlvetroMedidor.csproj
	dotnet build 002_part/AlvetroTimer.csproj
	gcc -shared -fPIC -O2 -o bin/libpdh.so stubs/pdh.c

test: all
	dotnet test tests/Testes.csproj

.PHONY: all test
