#!/usr/bin/env python3
# Заглушка: собственная копия Python программы («Lecalo Link.exe», «Mirodor MT5.exe»).
# Разбирает командную строку как python: ключи до -m (-I, -B), затем -m ИМЯ и аргументы модуля.
import os
import runpy
import sys


def main():
    args = sys.argv[1:]
    module = None
    while args:
        a = args.pop(0)
        if a == "-m":
            if not args:
                print("ошибка: после -m нужно имя модуля", file=sys.stderr)
                return 2
            module = args.pop(0)
            break
        if a == "-B":
            sys.dont_write_bytecode = True
        elif a in ("-I", "-E", "-s", "-S", "-u"):
            pass  # остальные ключи принимаются и не влияют на заглушку
        else:
            print("ошибка: непонятный ключ %s (ожидается -m ИМЯ)" % a, file=sys.stderr)
            return 2
    if module is None:
        print("ошибка: не указан модуль (-m ИМЯ)", file=sys.stderr)
        return 2
    here = os.path.dirname(os.path.abspath(__file__))
    sys.path.insert(0, here)
    sys.argv = [module] + args
    runpy.run_module(module, run_name="__main__", alter_sys=True)
    return 0


if __name__ == "__main__":
    sys.exit(main())
