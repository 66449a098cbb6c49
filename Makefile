# Builds both programs and the stand-ins in stubs/ into bin/, with a copy of the Mono runtime
# named alvetro-timer, so that other processes see that name; `make test` also runs the tests.
all:
	dotnet build AlvetroMedidor/AlvetroMedidor.csproj
	dotnet build AlvetroTimer/AlvetroTimer.csproj
	gcc -shared -fPIC -O2 -o bin/libpdh.so stubs/pdh.c
	gcc -shared -fPIC -O2 -o bin/libntdll.so stubs/ntdll.c
	gcc -shared -fPIC -O2 -o bin/libkernel32.so stubs/kernel32.c
	cp "$$(readlink -f "$$(command -v mono)")" bin/alvetro-timer

test: all
	dotnet test tests/Testes.csproj

.PHONY: all test
